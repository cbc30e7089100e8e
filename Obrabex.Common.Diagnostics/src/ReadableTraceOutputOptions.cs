using System;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Output options of ReadableTraceListener beyond TraceOptions; the "extraOptions" attribute
    /// lists the names, separated by commas.
    /// </summary>
    [Flags]
    public enum ReadableTraceOutputOptions
    {
        LocalTime = 0x1,
        Host = 0x2,
        AppDomainId = 0x4,
        AppDomainFriendlyName = 0x8,
        Source = 0x10,
        EventType = 0x20,
        EventId = 0x40,
        RequestId = 0x80,
        SingleLine = 0x100,
        FailCallstack = 0x200,
        OutputConsole = 0x400,
        OutputDebugString = 0x800,

        /// <summary>
        /// Source, type and id: the header fields that LogReader reads back.
        /// </summary>
        Default = Source | EventType | EventId,
    }
}
