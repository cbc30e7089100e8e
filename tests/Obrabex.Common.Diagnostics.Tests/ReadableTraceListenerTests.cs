/*
 * Traces one error event through ReadableTraceListener into a file in a fresh temp folder. It then
 * parses the file with LogReader and checks the source, event type, event number, formatted
 * message and time of the single event read back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Obrabex.Common.Diagnostics.Tests
{
    public class ReadableTraceListenerTests
    {
        [Fact]
        public void TracedEventIsWrittenToFileAndReadBack()
        {
            // A unique folder per run, removed in the finally block even when an assert fails.
            string dir = Path.Combine(Path.GetTempPath(), "obx-trace-" + Guid.NewGuid().ToString("n"));
            string file = Path.Combine(dir, "trace.log");
            try
            {
                var source = TraceSourceEx.Create<TestEventId>("Tests.Readable");
                source.Switch.Level = SourceLevels.Information;
                // The default listeners are cleared so the event reaches only the file listener.
                source.Listeners.Clear();
                using (var listener = new ReadableTraceListener(file) { TraceOutputOptions = TraceOptions.DateTime })
                {
                    source.Listeners.Add(listener);
                    source.Trace(TestEventId.OpenFailed2, "Inbox [2]", new InvalidOperationException("disk full"));
                    // Flushed before the listener is disposed and the file is parsed, so the event
                    // is on disk.
                    listener.Flush();
                }

                var ev = LogReader.ParseFile(file).Single();
                Assert.Equal("Tests.Readable", ev.Source);
                Assert.Equal(TraceEventType.Error, ev.EventType);
                Assert.Equal(17650, ev.EventNo);
                // Square brackets inside the argument come back as full-width brackets, and the
                // exception argument appears as its type name, " : ", then its message.
                Assert.Equal("Opening folder [Inbox ［2］] failed: InvalidOperationException : disk full", ev.Message);
                // The parsed time is UTC and must lie within a minute of now.
                Assert.True(DateTime.UtcNow - ev.TimeUtc < TimeSpan.FromMinutes(1));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
