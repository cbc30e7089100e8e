/*
 * The first test sends a traced event through SyslogTraceListener, which uses a cache folder and
 * uploads to a UDP server on loopback, and checks the received line against RFC 5424. The second
 * test formats a LogEvent directly with SyslogFormatter in RFC 3164 form and checks the header
 * priority and the message text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Obrabex.Common.Diagnostics.Tests
{
    public class SyslogTests
    {
        [Fact]
        public void TracedEventReachesSyslogServerAsRfc5424Line()
        {
            string dir = Path.Combine(Path.GetTempPath(), "obx-syslog-" + Guid.NewGuid().ToString("n"));
            // Binding to port 0 lets the system choose a free port, which is read back below and
            // passed to the listener.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // A receive timeout of 15 seconds makes the test fail instead of hanging when
                // nothing arrives.
                server.Client.ReceiveTimeout = 15000;
                int port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                try
                {
                    var source = TraceSourceEx.Create<TestEventId>("Tests.Syslog");
                    source.Switch.Level = SourceLevels.All;
                    source.Listeners.Clear();
                    using (var listener = new SyslogTraceListener(Path.Combine(dir, "syslog")))
                    {
                        listener.Attributes["syslogServer"] = "udp://127.0.0.1:" + port;
                        listener.Attributes["syslogAppName"] = "mailapp";
                        source.Listeners.Add(listener);
                        source.Trace(TestEventId.Sent1, "bob@example.org");
                        // FlushAndUploadAll returns true only if everything cached was uploaded
                        // within the 15 seconds.
                        Assert.True(FileCacheTraceListener.FlushAndUploadAll(TimeSpan.FromSeconds(15)));

                        IPEndPoint from = null;
                        string line = Encoding.UTF8.GetString(server.Receive(ref from));
                        // PRI 14 is facility 1 times 8 plus severity 6 (informational). The
                        // version is 1, the timestamp has microseconds and ends in Z, then come
                        // host, app name and process id, the event number 17651 as message id, "-"
                        // for no structured data, and the message.
                        Assert.Matches(new Regex(@"^<14>1 \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{6}Z \S+ mailapp \d+ 17651 - Message sent to \[bob@example\.org\]$"), line);
                    }
                }
                finally
                {
                    // The listener may never have created the folder, so it is removed only if it
                    // exists.
                    if (Directory.Exists(dir))
                        Directory.Delete(dir, true);
                }
            }
        }

        [Theory]
        [InlineData(TraceEventType.Critical, "<10>")]
        [InlineData(TraceEventType.Verbose, "<15>")]
        public void Rfc3164HeaderCarriesPriorityOfEventType(TraceEventType type, string pri)
        {
            var formatter = new SyslogFormatter(new SyslogConfiguration { Format = SyslogFormat.RFC3164 })
            {
                // The header template takes the priority, the UTC time as "MMM dd HH:mm:ss", the
                // host, the app name and the process id.
                HeaderFormat = "<{$pri}>{(utc)$datetime:MMM dd HH:mm:ss} {$host} {$appname}[{$procid}]:",
                Host = "phone1",
                ProcId = "42"
            };
            // A fixed UTC time, 5 March 14:07:09, and a two-line message.
            var ev = new LogEvent(new DateTime(2026, 3, 5, 14, 7, 9, DateTimeKind.Utc), 1, type, "src", "line one\nline two");

            SyslogEvent se = formatter.Format(ev, null);

            // Critical is severity 2, so PRI is 8+2=10, and Verbose is severity 7, so PRI is 15.
            // The app name shows as "obrabex" although the test never sets one.
            Assert.Equal(pri + "Mar 05 14:07:09 phone1 obrabex[42]:", se.Header);
            // The newline in the message becomes a single space.
            Assert.Equal("line one line two", se.Msg);
        }
    }
}
