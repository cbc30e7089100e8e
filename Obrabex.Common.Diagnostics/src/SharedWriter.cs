namespace Obrabex.Common.Diagnostics
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.CompilerServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

#if XAMARIN
    [Preserve]
#endif
    public sealed class SharedWriter : TextWriter
    {
        private static readonly UTF8Encoding s_encoding = new UTF8Encoding(false);
        private readonly string _filenameTemplate;
        private readonly StringBuilder _sbTemp = new StringBuilder(64 * 1024);
        private readonly List<string> _completed = new List<string>();
        private readonly object _lock = new object();
        private readonly object _flushLock = new object();
        private SharedWriterLockMethod _method = 0;
        private SharedWriterPostponeFlush _postponeFlush = SharedWriterPostponeFlush.Auto;
        private Mutex _mutex;
        private DateTime? _newlogAt;
        private DateTime? _newlogAtUtc;
        private FileStream _fs;
        private DateTime _lastInitUtc = DateTime.MinValue;
        private bool _critical;
        private bool _explicitInit;
        private bool _registerFlush;
        private int[] _lockRetries = new int[] { 10, 50, 200, 500, 1000, 10000 };
        private readonly Timer _timer;
        private bool _timerScheduled;
        private volatile int _flushAttempt;
        private static readonly HashSet<SharedWriter> s_pending = new HashSet<SharedWriter>();

        private enum SharedWriterLockMethod
        {
            None,
            LockFile,
            Mutex,
            Auto
        }

        private enum SharedWriterPostponeFlush
        {
            Immediate,
            Postpone,
            Auto
        }

        public override Encoding Encoding => s_encoding;

        public SharedWriter(string filenameTemplate, SharedWriterOptions options)
        {
            _timer = new Timer(flushTimer, "timer", Timeout.Infinite, Timeout.Infinite);
            _filenameTemplate = filenameTemplate;
            _method = (options & SharedWriterOptions.SharedByDefault) != 0 ? SharedWriterLockMethod.Auto : SharedWriterLockMethod.None;
            _registerFlush = (options & SharedWriterOptions.RegisterFlushAll) != 0;

            try
            {
                if ((options & SharedWriterOptions.InitExplicit) != 0)
                {
                    // delayed init
                    _explicitInit = true;
                }

                if ((options & SharedWriterOptions.InitImmediately) != 0)
                {
                    // try creating directories and file initially to catch problems
                    Init(DateTime.UtcNow);
                }
            }
            catch
            {
                // on runtime errors
                if (_critical)
                {
                    throw;
                }
            }
        }

        ~SharedWriter()
        {
            Dispose(false);
        }

        public void Init(DateTime utcNow)
        {
            lock (_lock)
            {
                // should we reset the log?
                if (_fs != null && utcNow >= _lastInitUtc)
                {
                    if ((utcNow - _lastInitUtc).TotalMinutes <= 5)
                    {
                        // if there is time-based newlog action, check if has passed
                        if ((_newlogAt.HasValue && _newlogAt < utcNow.ToLocalTime()) ||  // local
                            (_newlogAtUtc.HasValue && _newlogAtUtc < utcNow))            // utc
                        {
                            // recycle the log
                        }
                        else
                        {
                            // don't have to recycle
                            return;
                        }
                    }
                }

                // recycle
                reset();

                string fn = this.expandName(utcNow);
                string fullName;

                try
                {
                    fullName = Path.GetFullPath(fn);
                }
                catch
                {
                    throw new FileNotFoundException(fn);
                }

                //
                // ensure the directory exists
                //
                string dirName = Path.GetDirectoryName(fullName);
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                this._fs = new FileStream(fullName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                this._lastInitUtc = utcNow;

                if (this._method == SharedWriterLockMethod.Auto)
                {
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        this._method = fullName.StartsWith(@"\\") ? SharedWriterLockMethod.LockFile : SharedWriterLockMethod.Mutex;
                    }
                    else
                    {
                        this._method = SharedWriterLockMethod.LockFile;
                    }
                }

                if (this._postponeFlush == SharedWriterPostponeFlush.Auto)
                {
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        // on Windows, try to write ASAP
                        this._postponeFlush = fullName.StartsWith(@"\\") ? SharedWriterPostponeFlush.Postpone : SharedWriterPostponeFlush.Immediate;
                    }
                    else
                    {
                        // elsewhere flush immediately
                        this._postponeFlush = SharedWriterPostponeFlush.Immediate;
                    }
                }

                //
                // init mutex
                //
                if (this._method == SharedWriterLockMethod.Mutex)
                {
                    this.initMutex(fullName);
                }
            }
        }

        private string expandName(DateTime nowUtc)
        {
            //
            // set default expansion values
            //
            DateTime now = nowUtc.ToLocalTime();

            return ExpandName(
                this._filenameTemplate,
                nowUtc,
                false,
                delegate (KeyValuePair<string, string> kv)
                {
                    string key = kv.Key.ToLowerInvariant();
                    string expValue = (kv.Value ?? string.Empty).ToLowerInvariant();

                    switch (key)
                    {
                        case "critical":
                            switch (expValue)
                            {
                                case "on":
                                case "1":
                                case "true":
                                    this._critical = true;
                                    break;

                                default:
                                    this._critical = false;
                                    break;
                            }

                            return string.Empty;

                        case "lock":
                        case "locking":
                            switch (expValue)
                            {
                                case "mutex":
                                    this._method = SharedWriterLockMethod.Mutex;
                                    break;

                                case "auto":
                                    this._method = SharedWriterLockMethod.Auto;
                                    break;

                                case "file":
                                    this._method = SharedWriterLockMethod.LockFile;
                                    break;

                                case "none":
                                    this._method = SharedWriterLockMethod.None;
                                    break;
                            }

                            return string.Empty;

                        case "flush":
                            switch (expValue)
                            {
                                case "postpone":
                                    this._postponeFlush = SharedWriterPostponeFlush.Postpone;
                                    break;

                                case "auto":
                                    this._postponeFlush = SharedWriterPostponeFlush.Auto;
                                    break;

                                case "immediate":
                                    this._postponeFlush = SharedWriterPostponeFlush.Immediate;
                                    break;
                            }
                            return string.Empty;

                        case "newlog":
                            switch (expValue)
                            {
                                case "hour":
                                case "hourly":
                                    this._newlogAt = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Local).AddHours(1);
                                    break;

                                case "hourutc":
                                case "hourlyutc":
                                case "utchour":
                                case "utchourly":
                                    this._newlogAtUtc = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, nowUtc.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
                                    break;

                                case "":
                                case "day":
                                case "daily":
                                default:
                                    this._newlogAt = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Local).AddDays(1);
                                    break;

                                case "dayutc":
                                case "dailyutc":
                                case "utcday":
                                case "utcdaily":
                                    this._newlogAtUtc = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, 0, 0, 0, DateTimeKind.Utc).AddDays(1);
                                    break;

                                case "week":
                                case "weekly":
                                    this._newlogAt = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Local).AddDays(7 - (int)now.DayOfWeek);
                                    break;

                                case "weekutc":
                                case "weeklyutc":
                                case "utcweek":
                                case "utcweekly":
                                    this._newlogAtUtc = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, 0, 0, 0, DateTimeKind.Utc).AddDays(7 - (int)nowUtc.DayOfWeek);
                                    break;

                                case "month":
                                case "monthly":
                                    this._newlogAt = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Local).AddMonths(1);
                                    break;

                                case "monthutc":
                                case "monthlyutc":
                                case "utcmonth":
                                case "utcmonthly":
                                    this._newlogAtUtc = new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
                                    break;
                            }

                            return string.Empty;
                        default:
                            return null;
                    }
                });
        }

        internal static string ExpandName(string template, DateTime nowUtc, bool starVolatile = false, Func<KeyValuePair<string, string>, string> translate = null)
        {
            return Regex.Replace(
                template,
                @"\{(?'key'[-%_\w]+)((:|=)(?'value'\w+))?\}",
                delegate (Match me)
                {
                    string key = me.Groups["key"].Value;
                    string value = me.Groups["value"].Value ?? string.Empty;

                    string result = translate?.Invoke(new KeyValuePair<string, string>(key, value));
                    if (result != null)
                    {
                        return result;
                    }

                    switch (key.ToLowerInvariant())
                    {
                        case "time":
                            if (starVolatile) return "*";

                            var d = nowUtc.ToLocalTime();
                            return d.ToString(string.IsNullOrEmpty(value) ? "yyyyMMdd-HHmmss" : value);

                        case "utctime":
                        case "timeutc":
                            if (starVolatile) return "*";
                            return nowUtc.ToString(string.IsNullOrEmpty(value) ? "yyyyMMdd-HHmmss" : value);

                        case "pid":
                            if (starVolatile) return "*";

                            using (var p = Process.GetCurrentProcess())
                            {
                                return p.Id.ToString();
                            }

                        case "guid":
                            if (starVolatile) return "*";

                            Guid g = Guid.NewGuid();
                            return g.ToString("n");

                        case "computername":
                        case "machinename":
                            return Environment.MachineName;

                        case "username":
                            return Environment.UserName;

                        case "domainname":
                            return Environment.UserDomainName;

                        case "commonappdata":
                            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                        case "localappdata":
                            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                        case "programfiles":
                            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                        case "programdata":
                            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                        case "temp":
                            return System.IO.Path.GetTempPath();

                        case "processname":
                            using (var p = Process.GetCurrentProcess())
                            {
                                return p.ProcessName;
                            }
                    }

                    if (key.StartsWith("%") && key.EndsWith("%"))
                    {
                        string envvar = Environment.GetEnvironmentVariable(key.Trim('%'));
                        if (string.IsNullOrEmpty(envvar))
                        {
                            envvar = value;
                        }

                        return envvar;
                    }

                    return "";
                });
        }

        private void initMutex(string fn)
        {
            // init mutex
            uint h = 0x55555555;
            uint idx = 0;
            foreach (char c in fn.ToUpperInvariant())
            {
                h ^= c + idx++;
            }

            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));

            string mutexName = "Global\\SharedWriter_" + h.ToString() + "_" + Path.GetFileName(fn);

            this._mutex = new Mutex(false, mutexName, out _);
            this._mutex.SetAccessControl(mutexSecurity);
        }

        private void flush(bool force)
        {
            if (!force && this._postponeFlush == SharedWriterPostponeFlush.Postpone)
            {
                // postpone flush to the timer to collect all incoming output at once
                lock (_timer)
                {
                    if (!_timerScheduled)
                    {
                        _timer.Change(0, Timeout.Infinite);
                        _timerScheduled = true;
                    }
                }
            }
            else
            {
                // flush immediatelly
                flushTimer("force");
            }
        }

        public FileStream CurrentFileStream => this._fs;

#pragma warning disable RCS1163, RCS1046
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        private void flushTimer(object state)
#pragma warning restore RCS1163
        {
            lock (this._flushLock)
            {
                Queue<string> temp;

                lock (this._completed)
                {
                    temp = new Queue<string>(this._completed);
                    if (this._completed.Count == 0)
                    {
                        return;
                    }

                    this._completed.Clear();
                }

                bool lockTaken = false;
                IDisposable lockHandle = null;
                int sleepMs = _lockRetries[Math.Min(_flushAttempt, _lockRetries.Length - 1)];

                Interlocked.Increment(ref _flushAttempt);
                RuntimeHelpers.PrepareConstrainedRegions();

                try
                {
                    //
                    // init file stream
                    //
                    this.Init(this._explicitInit ? this._lastInitUtc : DateTime.UtcNow);

                    if (this._method == SharedWriterLockMethod.LockFile)
                    {
                        // lock the file
                        lockHandle = File.Create(this._fs.Name + ".lock", 128, FileOptions.DeleteOnClose);
                    }
                    else if ((this._mutex) != null)
                    {
                        try
                        {
                            lockTaken = this._mutex.WaitOne(20000, false);
                            if (!lockTaken)
                            {
                                if (state as string == "timer")
                                {
                                    lock (this._timer)
                                    {
                                        // postpone another flush
                                        this._timer.Change(sleepMs, Timeout.Infinite);
                                        _timerScheduled = true;
                                    }
                                }

                                return;
                            }
                        }
                        catch (AbandonedMutexException)
                        {
                            // if another process/thread abandons the mutex, it is safe to continue using it.
                            lockTaken = true;
                        }
                    }

                    lock (this._lock)
                    {
                        if (this._fs != null)
                        {
                            this._fs.Seek(0, SeekOrigin.End);

                            // dump entire buffer
                            while (temp.Any())
                            {
                                string evt = temp.Peek();
                                byte[] bytes = s_encoding.GetBytes(evt);

                                this._fs.Write(bytes, 0, bytes.Length);
                                temp.Dequeue();
                            }

                            this._fs.Flush();
                        }
                    }

                    // notify completed
                    _flushAttempt = 0;
                    if (state as string == "timer")
                    {
                        lock (this._timer)
                        {
                            _timerScheduled = false;
                        }
                    }

                    if (this._registerFlush)
                    {
                        lock (s_pending)
                        {
                            s_pending.Remove(this);
                        }
                    }

                    return;
                }
                catch
                {
                    try
                    {
                        int total = 0;

                        lock (this._completed)
                        {
                            foreach (string s in this._completed)
                            {
                                total += s.Length;
                            }
                        }

                        if (total > 300 * 1048576 && !_critical)
                        {
                            // lost! temporary
                            lock (this._completed)
                            {
                                this._completed.Clear();
                            }
                        }

                        if (state as string == "timer")
                        {
                            lock (this._timer)
                            {
                                // postpone another flush
                                this._timer.Change(sleepMs, Timeout.Infinite);
                                _timerScheduled = true;
                            }
                        }
                    }
                    catch
                    {
                    }

                    return;
                }
                finally
                {
                    if (lockHandle != null)
                    {
                        lockHandle.Dispose();
                    }

                    if (temp.Any())
                    {
                        lock (this._completed)
                        {
                            this._completed.InsertRange(0, temp);
                        }
                    }

                    if (this._mutex != null)
                    {
                        if (lockTaken)
                        {
                            this._mutex.ReleaseMutex();
                        }
                    }
                }
            }
        }

        public override void Flush()
        {
            this.flush(false);
        }

        public override void Write(char value)
        {
            lock (this._sbTemp)
            {
                this._sbTemp.Append(value);
            }
        }

        public override void Write(string value)
        {
            lock (this._sbTemp)
            {
                this._sbTemp.Append(value);
            }
        }

        public override void Write(char[] buffer, int index, int count)
        {
            lock (this._sbTemp)
            {
                this._sbTemp.Append(buffer, index, count);
            }
        }

        private void reset()
        {
            lock (this._lock)
            {
                this._newlogAt = null;
                this._newlogAtUtc = null;

                if (this._fs != null)
                {
                    this._fs.Close();
                    this._fs = null;
                }

                if (this._mutex != null)
                {
                    this._mutex.Close();
                    this._mutex = null;
                }
            }
        }

        public override void Close()
        {
            this.flush(true);
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    GC.SuppressFinalize(this);
                    _timer.Dispose();
                }

                this.flushTimer("dispose");
                this.reset();

                base.Dispose(disposing);
            }
            catch
            {
            }
        }

        public void EventCompleted()
        {
            string tm = null;
            lock (this._sbTemp)
            {
                if (this._sbTemp.Length == 0)
                {
                    return;
                }

                tm = this._sbTemp.ToString();
                this._sbTemp.Clear();
            }

            lock (this._completed)
            {
                this._completed.Add(tm);
            }

            if (this._registerFlush)
            {
                lock (s_pending)
                {
                    s_pending.Add(this);
                }
            }

            this.flush(false);
        }

        public void ExplicitFlush()
        {
            flush(true);
        }

        public static void FlushAll(TimeSpan? maxDelay = null)
        {
            SharedWriter[] flushers;
            lock (s_pending)
            {
                flushers = s_pending.ToArray();
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            foreach (var sw in flushers)
            {
                try
                {
                    sw.flush(true);

                    if (maxDelay != null && maxDelay < stopwatch.Elapsed)
                    {
                        break;
                    }
                }
                catch
                {
                }
            }
        }
    }
}
