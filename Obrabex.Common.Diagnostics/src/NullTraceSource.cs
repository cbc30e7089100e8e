/*
 * Trace sources that accept every call and do nothing, each with a shared instance in Nul.
 * IsEnabled returns false, so callers that check it skip building messages. BeginScope returns
 * null, which a using statement accepts.
 */
using System;
using System.Diagnostics;

namespace Obrabex.Common.Diagnostics
{
    public class NullTraceSource : ITraceSource
    {
        public static NullTraceSource Nul => s_null;
        private static readonly NullTraceSource s_null = new NullTraceSource();

        public string Name => string.Empty;

        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(TraceEventType logLevel) => false;
        public void Log<TState>(TraceEventType logLevel, int eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) { }
    }

    public class NullTraceSource<T> : NullTraceSource, ITraceSource<T> where T : struct
    {
        public static NullTraceSource<T> Nul => s_null;
        /// <summary>
        /// Each closed generic type gets its own instance, and this Nul hides the base class Nul.
        /// </summary>
        private static readonly NullTraceSource<T> s_null = new NullTraceSource<T>();

        public bool IsEnabled(T code) => false;

        public void Trace(T code, Func<object[]> arguments) { }
        public void Trace(T code, params object[] arguments) { }

        public void Trace(TraceEventType etOverride, T code, Func<object[]> arguments) { }
        public void Trace(TraceEventType etOverride, T code, params object[] arguments) { }
    }
}
