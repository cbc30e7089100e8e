/*
 * Buffers trace event bytes in local files and passes finished files to an upload delegate,
 * deleting each file once it has been uploaded. Each FileCache writes one file at a time through
 * Append, which opens the file lazily via Init and arms a per-instance timer that closes it after
 * a quiet period or once it grows too large. Instances sharing a filename template also share one
 * static scan timer, which closes files open too long, uploads matching files in parallel and
 * renames failed files with a retry counter. Dispose and FlushAndUploadAll fire that scan at once
 * and wait on an event the scan sets when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Obrabex.Common.Diagnostics
{
    public sealed class FileCache : IDisposable
    {
        /// <summary>
        /// Keyed by FilenameTemplate and guarded by locking the dictionary itself, while each
        /// entry's Caches set is locked separately for adds, removes and snapshots.
        /// </summary>
        private static readonly Dictionary<string, TimerInfo> s_flushTimers = new Dictionary<string, TimerInfo>();

        /// <summary>
        /// Messages that start with this prefix are the ones this class writes through Trace, and
        /// Append drops them.
        /// </summary>
        private const string TracePrefix = "FileCache ";

        private readonly string _timerKey;

        private readonly FileCacheConfiguration _config;
        private readonly object _lock = new object();
        /// <summary>
        /// Measures the time since the last forced disk flush; it is stopped on close, so the first
        /// Append to the next file starts it again.
        /// </summary>
        private readonly Stopwatch _sinceFlush = new Stopwatch();
        /// <summary>
        /// Age of the current file, restarted by Init; the shared scan reads it to decide which
        /// open files to close.
        /// </summary>
        private readonly Stopwatch _sinceFirstWrite = new Stopwatch();

        private FileStream _stream;
        /// <summary>
        /// Bytes written to the current file, reset to zero on close and compared with
        /// MaxDiskFileSize after each write.
        /// </summary>
        private int _written;
        private readonly Timer _selfFlush;
        private bool _disposed;

        public FileCache(FileCacheConfiguration config, Action<Stream> upload)
        {
            _timerKey = config.FilenameTemplate;

            // Created disabled, with -1 due time and period; Init and Append arm it, and when it
            // fires it only closes the current file.
            _selfFlush = new Timer(flushCallback, null, -1, -1);

            _config = config;

            lock (s_flushTimers)
            {
                // A later instance with the same template joins the existing entry, so the scan
                // keeps using the config and upload delegate captured by the instance that created
                // the timer.
                if (s_flushTimers.TryGetValue(_timerKey, out var timerInfo))
                {
                    lock (timerInfo.Caches)
                        timerInfo.Caches.Add(this);
                }
                else
                {
                    timerInfo = new TimerInfo
                    {
                        CleanPeriod = config.ScanDirectoryPeriod,
                        Caches = new HashSet<FileCache> { this }
                    };
                    // The first scan runs after ScanDirectoryDelay and then every
                    // ScanDirectoryPeriod.
                    timerInfo.Timer = new Timer(timerCallback =>
                    {
                        var local = (TimerInfo)timerCallback;

                        // Done is read before scanning, so an event installed before this run is
                        // set only after a whole scan has completed.
                        var done = local.Done;

                        // Locking the TimerInfo keeps overlapping timer callbacks for one template
                        // from scanning at the same time.
                        lock (timerCallback)
                        {
                            flushDirectory(local.Caches, config, upload);
                        }

                        // The waiter may already have timed out and disposed the event, which
                        // makes Set throw; that is ignored.
                        try
                        {
                            done?.Set();
                        }
                        catch
                        { /* Ignore */
                        }
                    }, timerInfo, config.ScanDirectoryDelay, config.ScanDirectoryPeriod);

                    s_flushTimers[_timerKey] = timerInfo;
                }
            }
        }

        public void Append(DateTime eventDate, int eventId, string message, byte[] data)
        {
            // After dispose, appends are dropped without error.
            if (_disposed) return;

            // Events with id 0 that carry this class's own trace prefix are skipped, so its error
            // reports are not written back into the cache.
            if (eventId == 0
                && message.StartsWith(TracePrefix))
                return;

            lock (_lock)
            {
                Init(eventDate);

                _stream.Write(data, 0, data.Length);
                _written += data.Length;

                // The first write after opening starts the clock; later writes force a flush to
                // disk once DiskFlush has passed. With DiskFlush at 5 s, a write at 0 s starts the
                // clock and a write at 6 s flushes and restarts it.
                if (!_sinceFlush.IsRunning)
                {
                    _sinceFlush.Restart();
                }
                else if (_sinceFlush.Elapsed > _config.DiskFlush)
                {
                    _stream.Flush(true);
                    _sinceFlush.Restart();
                }

                // With MaxDiskFileSize 1,000,000, a write that brings _written to 1,000,100 fires
                // the close timer at once, with no repeat.
                if (_written > _config.MaxDiskFileSize)
                {
                    _selfFlush.Change(0, -1);
                }
                else
                {
                    // Otherwise each append pushes the close back by FlushToCloudAfter, so the
                    // file closes once that long has passed without writes.
                    _selfFlush.Change(_config.FlushToCloudAfter, _config.FlushToCloudAfter);
                }
            }
        }

        public void Init(DateTime utcNow)
        {
            // These checks run without the lock as a fast path; the check inside the lock stops
            // two threads from both opening a file.
            if (_stream != null) return;
            if (_disposed) return;

            lock (_lock)
            {
                if (_stream != null) return;

                // Each "*" becomes a new 32-digit GUID, so every opened file gets its own name,
                // while the scan treats "*" as a wildcard to find these files.
                var fullPath = Path.GetFullPath(
                    SharedWriter.ExpandName(_config.FilenameTemplate, utcNow, false)
                        .Replace("*", Guid.NewGuid().ToString("n")));

                var directory = Path.GetDirectoryName(fullPath);
                if (directory != null)
                    Directory.CreateDirectory(directory);

                // Write access with FileShare.Read makes the scan's ReadWrite open of this file
                // fail with IOException, so a file still being written is not uploaded even by
                // another process's scan.
                _stream = new FileStream(fullPath, FileMode.Append, FileAccess.Write, FileShare.Read);

                _sinceFirstWrite.Restart();

                // First close after FlushToCloudAfter, then every FlushToCloudEvery, unless Append
                // rearms the timer first.
                _selfFlush.Change(_config.FlushToCloudAfter, _config.FlushToCloudEvery);
            }
        }

        private void flushCallback(object ob)
        {
            try
            {
                lock (_lock)
                {
                    // An infinite due time disables the timer until the next Append or Init arms
                    // it again.
                    _selfFlush.Change(-1, (int)_config.FlushToCloudEvery.TotalMilliseconds);
                }

                // Exceptions are swallowed so that no exception thrown while closing leaves the
                // timer callback.
                CloseCurrentFile();
            }
            catch
            {
                // ignored
            }
        }

        private static void flushDirectory(HashSet<FileCache> caches, FileCacheConfiguration config, Action<Stream> upload)
        {
            var now = DateTime.UtcNow;

            var dirname = SharedWriter.ExpandName(config.FilenameTemplate, now, true);
            var directory = new DirectoryInfo(Path.GetDirectoryName(
                                                  Path.GetFullPath(
                                                      dirname.Replace("*", "-"))));
            var fileMask = Path.GetFileName(dirname);

            // Files created before this point are deleted without being uploaded.
            var ignoreOlder = now - config.MaxAge;

            // Names of files that are still open and young enough to keep writing; compared
            // without regard to case.
            var ignore = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            // Names of files closed during this pass, which are uploaded whatever their last write
            // time.
            var justClosed = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            FileCache[] snapshot;
            // Caches are copied under the set's lock so that files can be closed without holding
            // that lock.
            lock (caches)
            {
                snapshot = caches.ToArray();
            }

            foreach (var cache in snapshot)
            {
                var close = false;
                lock (cache._lock)
                {
                    var name = cache._stream?.Name;
                    if (name != null)
                    {
                        // A file open for longer than FlushToCloudAfter is closed now, even if
                        // writes are still arriving.
                        if (cache._sinceFirstWrite.IsRunning
                            && cache._sinceFirstWrite.Elapsed > config.FlushToCloudAfter)
                        {
                            justClosed.Add(Path.GetFileName(name));
                            close = true;
                        }
                        else
                        {
                            ignore.Add(Path.GetFileName(name));
                        }
                    }
                }

                // Closing happens after the cache's lock is released; CloseCurrentFile takes that
                // lock itself.
                if (close)
                    cache.CloseCurrentFile();
            }

            try
            {
                // The filter skips files whose last write time lies in the future, which is how
                // tryRename delays a retry until its time comes.
                now = DateTime.UtcNow;

                var files = directory.GetFiles(fileMask)
                    .OrderBy(x => x.CreationTimeUtc)
                    .Where(x => !ignore.Contains(x.Name) && (x.LastWriteTimeUtc <= now || justClosed.Contains(x.Name)))
                    .AsParallel();

                // A ParallelUploads value of zero or less leaves the default degree of
                // parallelism.
                if (config.ParallelUploads > 0)
                    files = files.WithDegreeOfParallelism(config.ParallelUploads);

                files.ForAll(fi =>
                {
                    var hasFile = false;

                    try
                    {
                        // Files older than MaxAge fall through to Delete without being opened or
                        // uploaded.
                        if (fi.CreationTimeUtc > ignoreOlder)
                        {
                            using (var f = new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete))
                            {
                                // Once the open succeeds, later IO or access errors no longer
                                // count as "file busy" and go to the rename branch.
                                hasFile = true;
                                // Empty files are deleted without calling upload.
                                if (f.Length > 0)
                                {
                                    upload(f);
                                }
                            }
                        }

                        fi.Delete();
                    }
                    catch (IOException) when (!hasFile)
                    {
                        // Ignore
                    }
                    catch (UnauthorizedAccessException) when (!hasFile)
                    {
                        // Ignore
                    }
                    catch (Exception ex) when (!(ex is ThreadAbortException || ex is StackOverflowException))
                    {
                        // Any failure after the file was opened, including a throwing upload or a
                        // failed delete, renames the file with a higher retry count and a later
                        // retry time.
                        var next = tryRename(config, fi, ex);

                        Trace.WriteLine(
                            string.Format("{0}flush error. {1} : {2} . Next retry: {3}",
                                TracePrefix, fi.FullName, ex.FormatException(),
                                (next .Convert(50) )));
                    }
                });
            }
            catch (Exception ex) when (!(ex is ThreadAbortException || ex is StackOverflowException))
            {
                Trace.WriteLine(string.Format("{0}list directory error. {1} : {2}", TracePrefix, directory,
                    ex.FormatException()));
            }
        }

        private static DateTime tryRename(FileCacheConfiguration config, FileInfo fi, Exception exception)
        {
            // Matches ".#N" with one to eight digits followed by a dot, so N always fits in an
            // int.
            var rx = new System.Text.RegularExpressions.Regex(@"\.#(?<attNo>\d{1,8})(?=\.)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            var ma = rx.Match(fi.Name);
            // For "log.#2.txt" this gives 2; a name without the marker, such as "log.txt", gives
            // 0.
            var currentRetry = ma.Success
                ? int.Parse(ma.Groups["attNo"].Value)
                : 0;

            if (currentRetry < 0) currentRetry = 0;

            DateTime next;

            var retryPeriods = config.RetryPeriods;
            // With no retry periods, or on FatalUploadException, the next attempt comes 30 days
            // later and the counter stops at 999.
            if (retryPeriods == null
                || retryPeriods.Length == 0
                || exception is FatalUploadException)
            {
                next = DateTime.UtcNow.AddDays(30);
                currentRetry = Math.Min(currentRetry + 1, 999);
            }
            else
            {
                // With periods [1 min, 5 min, 30 min] and a retry count of 2, the delay is
                // periods[2] = 30 min; a count of 7 also uses the last period.
                next = DateTime.UtcNow.Add(retryPeriods[Math.Min(currentRetry, retryPeriods.Length - 1)]);
                currentRetry++;
            }

            var nnn = ".#" + currentRetry.ToString(CultureInfo.InvariantCulture);
            string test;
            if (ma.Success)
            {
                // Replaces the existing marker, so "log.#2.txt" becomes "log.#3.txt".
                test = rx.Replace(fi.Name, x => nnn);
            }
            else
            {
                // Inserts the marker before the extension, so "log.txt" becomes "log.#1.txt".
                test = Path.GetFileNameWithoutExtension(fi.Name) +
                       nnn + fi.Extension;
            }

            test = Path.Combine(fi.DirectoryName, test);
            try
            {
                // The last write time is set before the move and both steps are inside the try, so
                // a failed move still leaves the delayed time on the file.
                fi.LastWriteTimeUtc = next;
                fi.MoveTo(test);
            }
            catch (Exception)
            {
                // Ignore
            }

            return next;
        }

        /// <summary>
        /// Pushes buffered bytes to the operating system without forcing them to disk, unlike the
        /// Flush(true) call in Append.
        /// </summary>
        public void Flush()
        {
            if (_disposed) return;

            lock (_lock)
            {
                var tw = _stream;
                tw?.Flush();
            }
        }

        public void CloseCurrentFile()
        {
            var written = false;

            lock (_lock)
            {
                if (_stream != null)
                {
                    written = _written > 0;

                    _stream.Close();
                    _written = 0;
                    _stream = null;
                    _sinceFlush.Stop();
                }
            }

            // After a file with data has been closed, the shared scan is fired at once and keeps
            // its usual period.
            if (written)
            {
                lock (s_flushTimers)
                {
                    if (s_flushTimers.TryGetValue(_timerKey, out var timerCallback))
                    {
                        timerCallback.Timer.Change(TimeSpan.Zero, timerCallback.CleanPeriod);
                    }
                }
            }
        }

        private void dispose(bool disposing)
        {
            try
            {
                // The close timer is stopped before it is disposed so that it does not fire during
                // disposal.
                _selfFlush.Change(-1, -1);
                _selfFlush?.Dispose();
                CloseCurrentFile();
            }
            catch
            {
                // Ignore
            }


            lock (s_flushTimers)
            {
                if (s_flushTimers.TryGetValue(_timerKey, out var timerInfo))
                {
                    lock (timerInfo.Caches)
                        timerInfo.Caches.Remove(this);
                    // The last cache for a template fires one final scan and waits for it:
                    // ShutdownDispose when called from Dispose, ShutdownFinalize when called from
                    // the finalizer.
                    if (timerInfo.Caches.Count == 0)
                    {
                        using (var done = timerInfo.Done = new ManualResetEvent(false))
                        {
                            timerInfo.Timer.Change(0, -1);
                            done.WaitOne(disposing
                                ? _config.ShutdownDispose
                                : _config.ShutdownFinalize);

                            // The timer and its registry entry are removed even if the wait timed
                            // out.
                            timerInfo.Timer.Dispose();

                            s_flushTimers.Remove(_timerKey);
                        }
                    }
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            dispose(true);
            GC.SuppressFinalize(this);
        }

        ~FileCache()
        {
            dispose(false);
        }

        /// <summary>
        /// Closes every open file, runs each template's scan at once and reports whether all scans
        /// finished within the delay.
        /// </summary>
        public static bool FlushAndUploadAll(TimeSpan? waitDelay)
        {
            var fixeDelay = false;
            TimeSpan maxDelay;
            // A null or negative delay is replaced by the largest ShutdownDispose among the
            // registered caches.
            if (waitDelay == null || waitDelay.Value < TimeSpan.Zero)
            {
                maxDelay = TimeSpan.Zero;
                fixeDelay = true;
            }
            else
            {
                maxDelay = waitDelay.Value;
            }

            List<WaitHandle> handles;

            lock (s_flushTimers)
            {
                handles = new List<WaitHandle>();
                try
                {
                    foreach (var tmr in s_flushTimers)
                    {
                        var dis = tmr.Value.Timer;
                        var lockTaken = false;
                        try
                        {
                            Monitor.Enter(dis, ref lockTaken);
                            if (tmr.Value.Caches.Count > 0)
                            {
                                foreach (var cache in tmr.Value.Caches)
                                {
                                    if (fixeDelay && maxDelay < cache._config.ShutdownDispose)
                                        maxDelay = cache._config.ShutdownDispose;
                                    cache.CloseCurrentFile();
                                }

                                // A fresh event for each template is set by that template's next
                                // scan, which is fired just below.
                                var wh = new ManualResetEvent(false);
                                tmr.Value.Done = wh;
                                handles.Add(wh);
                                tmr.Value.Timer.Change(TimeSpan.Zero, tmr.Value.CleanPeriod);
                            }
                        }
                        finally
                        {
                            if (lockTaken) Monitor.Exit(dis);
                        }
                    }

                    if (handles.Count == 0)
                        return true;

                    // WaitHandle.WaitAll accepts at most 64 handles, so larger sets are waited on
                    // in groups of 60. For example, 130 handles give groups of 60, 60 and 10, each
                    // waited on with the full delay, and the first group that times out returns
                    // false.
                    if (handles.Count < 60)
                        return waitAll(handles.ToArray(), maxDelay);

                    var pending = handles
                        .Select((handle, n) => new {handle, n})
                        .GroupBy(x => x.n / 60)
                        .Select(y => y.Select(x => x.handle).ToArray())
                        .ToArray();
                    foreach (var group in pending)
                        if (!waitAll(group, maxDelay))
                            return false;

                    return true;
                }
                finally
                {
                    // The events are disposed even after a timeout; a scan that finishes later
                    // finds its event disposed and ignores the exception from Set.
                    foreach (var handle in handles)
                    {
                        try
                        {
                            handle?.Dispose();
                        }
                        catch
                        {
                            /* ignore */
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Waits for all handles; where WaitHandle.WaitAll is not supported,
        /// waits for each handle in turn instead.
        /// </summary>
        private static bool waitAll(WaitHandle[] handles, TimeSpan maxDelay)
        {
            try
            {
                return WaitHandle.WaitAll(handles, maxDelay);
            }
            catch (NotSupportedException)
            {
            }

            // The fallback spends the remaining budget handle by handle and fails at the first
            // handle that does not signal in time.
            var sw = Stopwatch.StartNew();

            foreach (var handle in handles)
            {
                var term = maxDelay - sw.Elapsed;

                // Each handle gets at least 50 ms. With maxDelay at 1 s and 980 ms used, the 20 ms
                // left is raised to 50 ms.
                if (term.TotalMilliseconds < 50)
                    term = TimeSpan.FromMilliseconds(50);

                if (!handle.WaitOne(term)) return false;
            }

            return true;
        }

        /// <summary>
        /// Shared state per filename template: the caches using it, the scan timer, its period and
        /// the event the next scan sets.
        /// </summary>
        private class TimerInfo
        {
            public HashSet<FileCache> Caches;
            public Timer Timer;
            public TimeSpan CleanPeriod;
            public ManualResetEvent Done;
        }
    }
}
