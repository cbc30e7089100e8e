/*
 * Event ids for the diagnostics tests: each attribute gives the event type, message format and
 * argument count, and the number becomes the event number.
 */
using System.Diagnostics;

namespace Obrabex.Common.Diagnostics.Tests
{
    public enum TestEventId
    {
        [TraceEventFormat(TraceEventType.Error, "Opening folder [{0}] failed: {1}", 2)]
        OpenFailed2 = 17650,

        [TraceEventFormat(TraceEventType.Information, "Message sent to [{0}]", 1)]
        Sent1 = 17651,
    }
}
