using System;
using System.Diagnostics;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// A trace source bound to event-code type T, whose values carry a TraceEventFormatAttribute.
    /// </summary>
    public interface ITraceSource<T> : ITraceSource where T : struct
    {
        bool IsEnabled(T code);

        void Trace(T code, Func<object[]> arguments);

        void Trace(T code, params object[] arguments);

        void Trace(TraceEventType etOverride, T code, Func<object[]> arguments);

        void Trace(TraceEventType etOverride, T code, params object[] arguments);
    }
}
