using System;
using System.Diagnostics;


namespace Obrabex.Common.Diagnostics
{
    public static class TraceSourceExtensions
    {
        /// <summary>
        /// Formats and writes a verbose message to the trace listener.
        /// </summary>
        public static void LogVerbose(this ITraceSource source, string message)
        {
            source.LogVerbose(message, null, (s, e) => s);
        }

        /// <summary>
        /// Writes a verbose message to the trace listener.
        /// </summary>
        public static void LogVerbose(this ITraceSource source, Func<string> message)
        {
            source.LogVerbose(0, null, (s, e) => message?.Invoke());
        }

        /// <summary>
        /// Writes a verbose message to the trace listener.
        /// </summary>
        public static void LogVerbose<TState>(
            this ITraceSource source,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter)
        {
            source?.Log(TraceEventType.Verbose, 0, state, exception, formatter);
        }

        /// <summary>
        /// Formats and writes an informational message to the trace listener.
        /// </summary>
        public static void LogInformation(this ITraceSource source, string message)
        {
            source.LogInformation(message, null, (s, e) => s);
        }

        /// <summary>
        /// Writes an informational message to the trace listener.
        /// </summary>
        public static void LogInformation(this ITraceSource source, Func<string> message)
        {
            source.LogInformation(0, null, (s, e) => message?.Invoke());
        }

        /// <summary>
        /// Writes an informational message to the trace listener.
        /// </summary>
        public static void LogInformation<TState>(
            this ITraceSource source,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter)
        {
            source?.Log(TraceEventType.Information, 0, state, exception, formatter);
        }

        /// <summary>
        /// Formats and writes a debug and verbose trace event message to the trace listener.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogDebug(this ITraceSource source, string message)
        {
        }

        /// <summary>
        /// Writes a debug and verbose message to the trace listener.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogDebug(this ITraceSource source, Func<string> message)
        {
        }

        /// <summary>
        /// Writes a debug and verbose message to the trace listener.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogDebug<TState>(
            this ITraceSource source,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter)
        {
            source?.Log(TraceEventType.Verbose, 0, state, exception, formatter);
        }
    }
}
