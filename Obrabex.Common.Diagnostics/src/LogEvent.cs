/*
 * Represents one immutable log record (UTC time, tick count, severity, event number, source,
 * message and an extra tab-separated text) and pulls named fields out of it. In the message a
 * field is written as a name followed by a bracketed value, such as User=[bob]. Brackets and
 * newlines inside values are escaped to look-alike characters so the scanner does not take them
 * for delimiters. ParseFields merges message fields with the name=value pairs in Other and keeps
 * recent results in a small static cache keyed by value equality. TransformFieldValues rewrites
 * bracketed values, and ToFields maps trace option flags to column names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Obrabex.Common.Diagnostics
{
    [Serializable]
    public partial class LogEvent
    {
        /// <summary>
        /// Time kept by the parameterless constructor; every other constructor replaces it.
        /// </summary>
        public static readonly DateTime DefaultDate = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly DateTime _timeUtc = DefaultDate;
        private readonly uint _ticks;
        private readonly TraceEventType _eventType = TraceEventType.Information;
        private readonly int _eventNo;
        private readonly string _source;
        private readonly string _message;
        private readonly string _other;

        public LogEvent() { }
        public LogEvent(DateTime time, int eventNo, TraceEventType type, string source, string message)
            : this(time, eventNo, type, source, message, null, 0)
        { }
        public LogEvent(LogEvent other) : this(other.TimeUtc, other.EventNo, other.EventType, other.Source, other.Message, other.Other, other.Ticks) { }
        public LogEvent(DateTime time, int eventNo, TraceEventType type, string source, string message, string other, uint ticks)
        {
            // ToUniversalTime leaves UTC values unchanged and treats an Unspecified value as
            // local, shifting it by the local offset.
            _timeUtc = time.ToUniversalTime();
            _eventNo = eventNo;
            _eventType = type;
            _source = source;
            _message = message;
            // An empty Other is stored as null, so an event built with "" equals an event built
            // with null and shares its cache entry.
            if (!string.IsNullOrEmpty(other)) _other = other;
            _ticks = ticks;
        }

        public DateTime TimeUtc => _timeUtc;
        public uint Ticks => _ticks;
        public TraceEventType EventType => _eventType;
        public int EventNo => _eventNo;
        public string Source => _source;
        public string Message => _message;
        public string Other => _other;

        public LogFields ParseMessageFields() => Parse(_message, true, out string _);
        public LogFields ParseOtherFields()
        {
            LogFields res = new LogFields();

            if (_other != null)
                foreach (string f in _other.Split('\t'))
                {
                    string[] s = f.Split(new char[] { '=' }, 2);
                    // Only pieces containing '=' are kept, split at the first '=': "a=1\tb=x=y\tc"
                    // gives a="1" and b="x=y". A repeated name keeps its last value.
                    if (s.Length == 2)
                        res[s[0]] = s[1];
                }

            return res;
        }
        /// <summary>
        /// A null range matches every event.
        /// </summary>
        public bool IsInRange(LogTimeRange lr) => (lr == null) || lr.IsInRange(_timeUtc);
        /// <summary>
        /// Returns the first bracketed value whose name is empty, for example "x" from "[x]
        /// User=[bob]", or null when there is none.
        /// </summary>
        public string GetDefaultMessageField() { Parse(_message, false, out string res); return res; }

        /// <summary>
        /// Typed as object, but the value is a LogFields, which derives from DynamicObject, so
        /// callers can read fields as dynamic members.
        /// </summary>
        public object Fields => ParseFields();

        private const char FL = '[';
        private const char FR = ']';
        private const char NC = '\n';
        private static readonly char[] s_escape = new char[] { FL, FR, NC };
        /// <summary>
        /// Fullwidth brackets and the newline symbol replace '[', ']' and newline inside values.
        /// The order matches s_escape, because EscapeValue and UnescapeValue index both arrays by
        /// position.
        /// </summary>
        private static readonly char[] s_unescape = new char[] { '［', '］', '␤' };

        /// <summary>
        /// Records the order in which events were cached, so the oldest entries can be evicted from
        /// s_cacheValue.
        /// </summary>
        private static readonly ConcurrentQueue<LogEvent> s_cacheQueue = new ConcurrentQueue<LogEvent>();
        private static readonly ConcurrentDictionary<LogEvent, LogFields> s_cacheValue = new ConcurrentDictionary<LogEvent, LogFields>();

        public LogFields ParseFields()
        {
            // Once more than 50 events are queued, up to 50 of the oldest are removed before the
            // lookup.
            for(int dc = 0; (s_cacheQueue.Count > 50) && dc < 50; dc++)
            {
                if(s_cacheQueue.TryDequeue(out LogEvent le))
                    s_cacheValue.TryRemove(le, out LogFields _);
            }

            // A hit returns the same LogFields instance given to earlier callers, so changes a
            // caller makes to it are seen by later lookups of an equal event.
            if (s_cacheValue.TryGetValue(this, out LogFields res))
                return res;

            res = ParseMessageFields();
            // Other fields are applied after message fields, so when two names clash (compared
            // ignoring case) the value from Other wins.
            foreach (KeyValuePair<string, string> other in ParseOtherFields())
                res[other.Key] = other.Value;

            // Only the caller whose TryAdd succeeds enqueues, so the queue gets one entry per
            // cached event even when threads race on the same event.
            if(s_cacheValue.TryAdd(this, res))
                s_cacheQueue.Enqueue(this);
            
            return res;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is LogEvent other))
                return false;

            return _timeUtc == other._timeUtc && _eventType == other._eventType && _eventNo == other._eventNo
                && _source == other._source && _message == other._message && _ticks == other._ticks && _other == other._other;
        }

        /// <summary>
        /// Hashes only the time. Events at the same instant share a bucket and are told apart by
        /// Equals, which compares every field.
        /// </summary>
        public override int GetHashCode() => _timeUtc.GetHashCode();

        private static readonly string[] s_defaultFields = new string[] { "TimeUtc", "EventType", "EventID", "Message" };
        public static IEnumerable<string> DefaultFields => s_defaultFields;
        public override string ToString() => ToString(s_defaultFields, null);

        #region Reading and parsing events
        /// <summary>
        /// Columns come out in a fixed order, with "message" always last. DateTime and ThreadId
        /// with LocalTime and Source give TimeLocal, TID, Source, message.
        /// </summary>
        public static string[] ToFields(TraceOptions trOptions, ReadableTraceOutputOptions extraOptions)
        {
            List<string> res = new List<string>(10);

            if((trOptions & TraceOptions.DateTime) != 0)
            {
                if ((extraOptions & ReadableTraceOutputOptions.LocalTime) != 0)
                    res.Add("TimeLocal");
                else
                    res.Add("TimeUtc");
            }
            if((extraOptions & ReadableTraceOutputOptions.Host) != 0)
                res.Add("Host");
            if ((extraOptions & ReadableTraceOutputOptions.AppDomainId) != 0)
                res.Add("AID");
            if ((extraOptions & ReadableTraceOutputOptions.AppDomainFriendlyName) != 0)
                res.Add("AFN,16");
            if ((trOptions & TraceOptions.ProcessId) != 0)
                res.Add("PID");
            if ((trOptions & TraceOptions.ThreadId) != 0)
                res.Add("TID");
            if ((extraOptions & ReadableTraceOutputOptions.Source) != 0)
                res.Add("Source");
            if ((extraOptions & ReadableTraceOutputOptions.EventType) != 0)
                res.Add("EventType");
            if ((extraOptions & ReadableTraceOutputOptions.EventId) != 0)
                res.Add("EventId");

            res.Add("message");

            return res.ToArray();
        }

        public static LogFields Parse(string message, bool complete, out string defaultField)
        {
            defaultField = null;
            string msg = message ?? string.Empty;

            int pos = 0;
            int r;

            // Complete mode stores every field, an unnamed one under the empty key, with later
            // duplicates overwriting earlier ones; otherwise no dictionary is built.
            LogFields fields = complete ? new LogFields() : null;

            // Pairs each '[' with the first ']' after it, so a value cannot hold an unescaped ']'.
            // A '[' with no closing ']' ends the scan. Setting pos to r makes the next search
            // start at the closing bracket.
            while (((pos = msg.IndexOf(FL, pos)) != -1) && ((r = msg.IndexOf(FR, pos)) != -1))
            {
                // "User = [bob]" gives "User", "took [5]" gives "took", and a '[' at the very
                // start gives an empty name.
                string f = getFieldName(msg, pos);
                string v = msg.Substring(pos + 1, r - pos - 1);

                v = UnescapeValue(v);

                // Without complete, the scan stops at the first field with an empty name, stores
                // its value in defaultField and returns null. Named fields are passed over.
                if (!complete)
                {
                    if (string.IsNullOrEmpty(f))
                    {
                        defaultField = v;
                        return null;
                    }
                }
                else
                    fields[f] = v;

                pos = r;
            }

            return fields;
        }

        /// <summary>
        /// Always restores all three characters, even where newlines were not escaped when the
        /// value was written.
        /// </summary>
        public static string UnescapeValue(string value)
        {
            if (value != null && value.IndexOfAny(s_unescape) != -1)
                value = value.Replace(s_unescape[0], FL).Replace(s_unescape[1], FR).Replace(s_unescape[2], NC);
            return value;
        }
        /// <summary>
        /// Brackets are always replaced, so an escaped value cannot open or close a field early.
        /// Newlines are replaced only when escapeNewlines is true.
        /// </summary>
        public static string EscapeValue(string value, bool escapeNewlines = false)
        {
            if (value != null && value.IndexOfAny(s_escape) != -1)
            {
                value = value.Replace(FL, s_unescape[0]).Replace(FR, s_unescape[1]);
                if (escapeNewlines)
                    value = value.Replace(NC, s_unescape[2]);
            }

            return value;
        }
        #endregion

        #region Searching
        /// <summary>
        /// Rebuilds the message with each bracketed value replaced by transform(name, raw value);
        /// values are passed still escaped. For example, "id=[7] ok" with 7 mapped to 9 appends
        /// "id=[" and "9", then the tail "] ok", giving "id=[9] ok".
        /// </summary>
        public static string TransformFieldValues(string message, Func<string, string, string> transform)
        {
            if (transform == null || string.IsNullOrEmpty(message))
                return message;

            int r;
            int pos;
            int last = 0;

            StringBuilder sb = new StringBuilder(message.Length);
            bool transformed = false;

            while (((pos = message.IndexOf(FL, last)) != -1) && (r = message.IndexOf(FR, pos)) != -1)
            {
                string f = getFieldName(message, pos);
                string v = message.Substring(pos + 1, r - pos - 1);

                string newV = transform(f, v);

                // An unchanged value is copied with the text before it, up to but not including
                // ']'. The ']' is copied with the next segment because last is set to r.
                if (newV == v)
                    sb.Append(message, last, r - last);
                else
                {
                    sb.Append(message, last, pos - last + 1);
                    sb.Append(newV);
                    transformed = true;
                }

                last = r;
            }

            // When no value changed, the original string instance is returned.
            if (!transformed)
                return message;

            sb.Append(message, last, message.Length - last);

            return sb.ToString();
        }
        #endregion

        private static string getFieldName(string msg, int start)
        {
            int pos = start - 1;
            // Skips separators between the name and '['. The second loop then keeps letters,
            // digits, '@', '#', '$', '-', '_' and non-breaking spaces. If pos reaches -1, the
            // returned name is empty.
            while ((pos >= 0) && "=:\xA0 ".IndexOf(msg[pos]) != -1)
                pos--;

            int p = pos;
            while ((p >= 0) && (char.IsLetterOrDigit(msg[p]) || "@#$-_\xA0".IndexOf(msg[p]) != -1))
                p--;
            p++;

            return msg.Substring(p, pos - p + 1);
        }
    }
}
