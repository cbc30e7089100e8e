using System;
using System.Diagnostics;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// A named trace source that writes text events built on demand by a formatter.
    /// </summary>
    public interface ITraceSource
    {
        string Name { get; }

        IDisposable BeginScope<TState>(TState state);

        bool IsEnabled(TraceEventType logLevel);

        void Log<TState>(TraceEventType logLevel, int eventId, TState state, Exception exception, Func<TState, Exception, string> formatter);
    }
}
