/*
 * Configuration attributes are read once, lazily, on the first traced event or upload; that builds
 * the formatter, the connection pool and the file cache under a lock. InternalWriteEvent formats
 * each event and appends it to the cache as one line. Upload receives a cache stream, splits each
 * line at its first tab and writes all events over one pooled connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Sends trace events to a syslog server ("syslogServer", a udp, tcp or tls URL) in the format
    /// that "syslogFormat" names. Each event is formatted when traced and kept in the file cache as
    /// one "header TAB msg" line (the formatter turns control characters into spaces), then the
    /// cache files are sent through a connection pool, so events survive while the server is away.
    /// </summary>
    public class SyslogTraceListener : FileCacheTraceListener
    {
        /// <summary>
        /// Default RFC 5424 header when "syslogHeader" is not set; the trailing "-" is the empty
        /// structured-data field.
        /// </summary>
        private const string Header5424 = "<{$pri}>1 {$tsutc} {$host} {$appname} {$procid} {$id} -";
        /// <summary>
        /// RFC 3164 default: local time in "MMM dd HH:mm:ss" form, and the app name with the
        /// process id in brackets.
        /// </summary>
        private const string Header3164 = "<{$pri}>{(local)$datetime:MMM dd HH:mm:ss} {$host} {$appname}[{$procid}]:";

        /// <summary>
        /// Guards the one-time set-up in init.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Set last in init, so a non-null value means pool and cache are ready; init reads it
        /// without the lock first.
        /// </summary>
        private SyslogFormatter _formatter;
        private SyslogConnectionPool _pool;

        public SyslogTraceListener()
            : this(null)
        {
        }

        public SyslogTraceListener(string fileName)
            : this(null, fileName, string.Empty)
        {
        }

        public SyslogTraceListener(string fileName, string name)
            : this(null, fileName, name)
        {
        }

        public SyslogTraceListener(TextWriter writer, string fileName, string name)
            : base(writer, fileName, name, ".slCache")
        {
        }

        public string Server
        {
            get { return GetAttribute("syslogServer"); }
            set
            {
                AssureNoInit();
                Attributes["syslogServer"] = value;
            }
        }

        /// <summary>
        /// Double-checked: the unlocked test keeps the usual path cheap, and the test inside the
        /// lock stops two threads from building two pools.
        /// </summary>
        private void init()
        {
            if (_formatter != null)
                return;
            lock (_lock)
            {
                if (_formatter != null)
                    return;

                var config = new SyslogConfiguration();
                string tmp;
                // An empty or missing attribute keeps the configuration default; a malformed URL
                // throws UriFormatException on the first event.
                if (!string.IsNullOrEmpty(tmp = GetAttribute("syslogServer")))
                    config.Server = new Uri(tmp);
                // Enum.Parse ignores case, so "rfc3164" works; an unknown name throws
                // ArgumentException.
                if (!string.IsNullOrEmpty(tmp = GetAttribute("syslogFormat")))
                    config.Format = (SyslogFormat)Enum.Parse(typeof(SyslogFormat), tmp, true);
                config.ClientCertificates = SyslogConnectionPool.FindCertificates(GetAttribute("syslogCertificates"));

                // The format's default header is used only when the attribute is null; an empty
                // string is kept as it is.
                var formatter = new SyslogFormatter(config)
                {
                    HeaderFormat = GetAttribute("syslogHeader") ?? (config.Format == SyslogFormat.RFC5424 ? Header5424 : Header3164),
                    MsgFormat = GetAttribute("syslogMsg")
                };
                if (!string.IsNullOrEmpty(tmp = GetAttribute("syslogAppName")))
                    formatter.AppName = tmp;
                // Parsed as an invariant integer, so "16" works but a name such as "local0" throws
                // FormatException.
                if (!string.IsNullOrEmpty(tmp = GetAttribute("syslogFacility")))
                    formatter.Facility = int.Parse(tmp, CultureInfo.InvariantCulture);

                _pool = new SyslogConnectionPool(config);
                CreateFileCache();
                // Assigned only after the pool and cache exist, so any caller that sees a
                // formatter can use both.
                _formatter = formatter;
            }
        }

        protected override string[] GetSupportedAttributes()
        {
            // The set drops names the base already lists, and a null base array counts as empty.
            var supported = new HashSet<string>(base.GetSupportedAttributes() ?? Array.Empty<string>());
            supported.UnionWith(new[] { "syslogServer", "syslogFormat", "syslogHeader", "syslogMsg", "syslogAppName", "syslogFacility", "syslogCertificates" });
            return supported.ToArray();
        }

        protected override void InternalWriteEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string messageOriginal)
        {
            init();

            // Without an associated attribute, hasFields is false.
            bool hasFields = TraceEventFormatAttribute.FindAssociatedAttribute(messageOriginal)?.HasFields ?? false;
            string message = NormalizeMessage(messageOriginal, hasFields);

            var ev = new LogEvent(eventCache.DateTime, id, eventType, source, message, null, TimeFormatter.GetStableTicks(eventCache));
            SyslogEvent se = _formatter.Format(ev, null);
            // Stored as UTF-8 "header TAB msg" plus a newline, the exact shape Upload parses back.
            AppendEvent(eventCache.DateTime, id, message, Encoding.UTF8.GetBytes(se.Header + "\t" + se.Msg + "\n"));

            // Runs after the cache append and passes on the normalised message, not the original.
            base.InternalWriteEvent(eventCache, source, eventType, id, message);
        }

        protected override void Upload(Stream x)
        {
            init();

            var events = new List<SyslogEvent>();
            // The final true leaves the stream open for the caller; a 64 KB buffer, and no byte
            // order mark detection.
            using (var reader = new StreamReader(x, Encoding.UTF8, false, 65536, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int tab = line.IndexOf('\t');
                    // tab > 0 skips blank lines, lines with no tab and lines with an empty header;
                    // only the first tab splits, so msg keeps any later tabs.
                    if (tab > 0)
                        events.Add(new SyslogEvent { Header = line.Substring(0, tab), Msg = line.Substring(tab + 1) });
                }
            }

            // CancellationToken.None means this send is never cancelled from here.
            _pool.RunWithConnection(connection =>
            {
                foreach (var se in events)
                    connection.Write(se);
            }, CancellationToken.None);
        }

        /// <summary>
        /// Base disposal runs first, then the pool, which is still null if init never ran.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                _pool?.Dispose();
        }
    }
}
