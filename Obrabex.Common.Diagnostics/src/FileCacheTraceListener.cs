/*
 * Trace listener base that routes formatted events into a FileCache and leaves uploading to the
 * subclass's Upload. The constructor builds a default filename template; CreateFileCache later
 * reads the cache* attributes into a FileCacheConfiguration and opens the cache once. After that,
 * AppendEvent passes bytes to the cache, and the static FlushAndUploadAll drains shared writers
 * and all caches. JsonEscape is a helper for producing JSON text with a length limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Obrabex.Common.Diagnostics
{
    public abstract class FileCacheTraceListener : ReadableTraceListener
    {
        private readonly string _filename;

        /// <summary>
        /// Stays null until CreateFileCache runs; AppendEvent needs it to be set.
        /// </summary>
        private FileCache _cache;



        /// <summary>
        /// Called when each file is complete and can be uploaded
        /// </summary>
        /// <param name="x"></param>
        protected abstract void Upload(Stream x);

        /// <summary>
        /// Creates new instance of <see cref="FileCacheTraceListener"/>
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="fileName"></param>
        /// <param name="name">The name of this instance of TextWriterTraceListener</param>
        /// <param name="extension"></param>
        public FileCacheTraceListener(TextWriter writer, string fileName, string name, string extension) : base(writer ?? TextWriter.Null, name)
        {
            using (var currentProcess = Process.GetCurrentProcess())
            {
                // The default name is "EFC-" plus only the letters and digits of the process name,
                // followed by a date placeholder, placed in the temp folder.
                if (string.IsNullOrEmpty(fileName))
                    fileName =
                        Path.Combine(Path.GetTempPath(),
                            "EFC-" + new string(currentProcess.ProcessName.Where(char.IsLetterOrDigit).ToArray()) +
                            "-{utctime:yyyyMMdd}");
            }

            // A cacheFilename attribute later replaces this whole template, including the pid and
            // guid suffix.
            _filename = fileName + ".{pid}-{guid}" + extension;
        }

        /// <summary>
        /// Disposes the trace listener.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The cache is disposed only on an explicit Dispose; from a finalizer it is left
                // to its own finalizer.
                _cache?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the custom attributes supported by the trace listener.
        /// </summary>
        protected override string[] GetSupportedAttributes()
        {
            // Configuration attributes not listed here are rejected by System.Diagnostics, so the
            // cache settings are added to the base set.
            var supported = new HashSet<string>(base.GetSupportedAttributes() ?? Array.Empty<string>());
            supported.UnionWith(new[] {
                "cacheFilename",
                "cacheMaxAge",
                "cacheFlushAfter",
                "cacheFlushEvery",
                "cacheScanDelay",
                "cacheScanPeriod",
                "cacheDiskFlushEvery",
                "cacheShutdownDelay",
                "cacheShutdownFinalDelay",
                "cacheMaxSize",
                "cacheParallel",
                "cacheRetryPeriods",
            });
            return supported.ToArray();
        }

        public string CacheFilename
        {
            get { return GetAttribute("cacheFilename"); }
            set
            {
                // The attribute is read only once, in CreateFileCache, so changing it afterwards
                // throws.
                AssureNoInit();
                Attributes["cacheFilename"] = value;
            }
        }

        protected void AssureNoInit()
        {
            if (_cache != null)
                throw new InvalidOperationException("File cache already exists");
        }

        protected void CreateFileCache()
        {
            CreateFileCache(null);
        }

        protected void CreateFileCache(int? maxFileCache)
        {
            // Later calls do nothing, so settings changed after the first call have no effect.
            if (_cache != null)
                return;

            var cfg = new FileCacheConfiguration
            {
                FilenameTemplate = _filename
            };
            string tmp;
            if (!string.IsNullOrEmpty(tmp = GetAttribute("cacheFilename")))
                cfg.FilenameTemplate = tmp;

            // Each override keeps the configuration default when the attribute is missing or
            // empty.
            OverrideTimeSpan("cacheMaxAge", ref cfg.MaxAge);
            OverrideTimeSpan("cacheFlushAfter", ref cfg.FlushToCloudAfter);
            OverrideTimeSpan("cacheFlushEvery", ref cfg.FlushToCloudEvery);
            OverrideTimeSpan("cacheScanDelay", ref cfg.ScanDirectoryDelay);
            OverrideTimeSpan("cacheScanPeriod", ref cfg.ScanDirectoryPeriod);
            OverrideTimeSpan("cacheDiskFlushEvery", ref cfg.DiskFlush);
            OverrideTimeSpan("cacheShutdownDelay", ref cfg.ShutdownDispose);
            OverrideTimeSpan("cacheShutdownFinalDelay", ref cfg.ShutdownFinalize);

            // A value that is not an integer makes int.Parse throw here.
            if (!string.IsNullOrEmpty(tmp = GetAttribute("cacheMaxSize")))
                cfg.MaxDiskFileSize = int.Parse(tmp, CultureInfo.InvariantCulture);

            if (!string.IsNullOrEmpty(tmp = GetAttribute("cacheParallel")))
                cfg.ParallelUploads = int.Parse(tmp, CultureInfo.InvariantCulture);

            if (!string.IsNullOrEmpty(tmp = GetAttribute("cacheRetryPeriods")))
            {
                // "-" clears the periods, which makes every failed file wait 30 days before its
                // retry.
                if (tmp == "-")
                    cfg.RetryPeriods = null;
                else
                    cfg.RetryPeriods = tmp.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(ParseTimeSpan)
                        .ToArray();
            }

            // maxFileCache only lowers the size limit and never raises it.
            if (maxFileCache.HasValue && cfg.MaxDiskFileSize > maxFileCache.Value)
                cfg.MaxDiskFileSize = maxFileCache.Value;

            _cache = new FileCache(cfg, Upload);
            // The first file is opened straight away instead of on the first event.
            _cache.Init(DateTime.UtcNow);
        }

        protected static TimeSpan ParseTimeSpan(string value)
        {
            double timespanMs;
            // A plain number means milliseconds, so "1500" is 1.5 s; "00:01:30" is not a number
            // and is parsed as 90 s.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out timespanMs))
                return TimeSpan.FromMilliseconds(timespanMs);
            return TimeSpan.Parse(value);
        }

        protected void OverrideTimeSpan(string name, ref TimeSpan ts)
        {
            var str = GetAttribute(name);
            if (string.IsNullOrEmpty(str)) return;
            ts = ParseTimeSpan(str);
        }

        public static string JsonEscape(string text, int maxLength = -1)
        {
            // Only an initial capacity; escapes can make the output longer.
            var capacity = text.Length + 4;

            var sb = new System.Text.StringBuilder(capacity);
            // Above 30, three characters are reserved for the "..." marker.
            var cutLength = maxLength > 30 ? maxLength - 3 : maxLength;
            var safeLength = 0;

            foreach (var c in text)
            {
                switch (c)
                {
                    case '"':
                    case '\\':
                        sb.Append('\\');
                        sb.Append(c);
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    default:
                        if (!char.IsLetterOrDigit(c) && (c < ' ' || c > '~'))
                            sb.AppendFormat("\\u{0:x4}", (uint)c);
                        else
                            sb.Append(c);
                        break;
                }

                // Truncation goes back to the last length recorded after a whole character, so an
                // escape sequence is never split. With maxLength 40 the result is at most 37
                // characters plus "...".
                if (maxLength > 0 && sb.Length > maxLength)
                {
                    if (maxLength > 30)
                    {
                        sb.Length = safeLength;
                        sb.Append("...");
                    }
                    else
                    {
                        sb.Length = safeLength;
                    }

                    break;
                }

                // safeLength stops advancing once cutLength has been passed, which fixes the cut
                // point.
                if (sb.Length <= cutLength)
                    safeLength = sb.Length;
            }

            return sb.ToString();
        }

        public override void Flush()
        {
            base.Flush();
            // The base writer is flushed first, then the cache's buffer.
            _cache?.Flush();
        }

        public static bool FlushAndUploadAll()
        {
            // Shared writers are flushed before the caches so that their data reaches the files
            // before those files are closed and uploaded.
            SharedWriter.FlushAll(null);
            return FileCache.FlushAndUploadAll(null);
        }

        /// <summary>
        /// Flush all open files and wait for upload 
        /// </summary>
        /// <param name="maxDelay"></param>
        public static bool FlushAndUploadAll(TimeSpan maxDelay)
        {
            SharedWriter.FlushAll(maxDelay);
            return FileCache.FlushAndUploadAll(maxDelay);
        }

        protected void AppendEvent(DateTime eventTime, int eventId, string message, byte[] eventData)
        {
            // Throws if CreateFileCache has not been called yet.
            _cache.Append(eventTime, eventId, message, eventData);
        }
    }
}
