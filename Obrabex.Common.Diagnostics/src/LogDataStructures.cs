/*
 * Holds the key/value fields parsed from a log event and turns single field values into typed
 * results. LogFields stores string values under keys compared ignoring case, can be locked against
 * changes when it is built, and offers typed getters that return null when a key is missing or its
 * text does not parse. Reading a member dynamically from LogFields wraps the raw string in
 * LogFieldValue, whose explicit casts give numbers, dates, GUIDs, booleans or time spans. ToString
 * writes the fields out as tab-separated name=value pairs.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;

namespace Obrabex.Common.Diagnostics
{
    #region Log event fields
    public sealed class LogFieldValue
    {
        private readonly string _s;
        public LogFieldValue(string s) => _s = s;
        public override string ToString() => _s;
        /// <summary>
        /// Equality compares the wrapped strings ordinally, so two wrappers around null are equal
        /// and a wrapper around "" differs from one around null.
        /// </summary>
        public override bool Equals(object obj) => (obj is LogFieldValue other) && string.Equals(other._s, _s);
        public override int GetHashCode() => _s == null ? 0 : _s.GetHashCode();
        /// <summary>
        /// Both sides are cast to object so the null checks do not call this operator again: two
        /// nulls are equal, exactly one null is unequal, and otherwise Equals decides.
        /// </summary>
        public static bool operator ==(LogFieldValue x, LogFieldValue y)
        {
            bool xnull = (object)x == null;
            bool ynull = (object)y == null;
            
            if(xnull && ynull)
                return true;
            
            if (!xnull && !ynull)
                return x.Equals(y);
            
            return false;
        }
        public static bool operator !=(LogFieldValue x, LogFieldValue y) => !(x == y);

        /// <summary>
        /// Each cast below gives null for a nullable target, or that type's default
        /// (DateTime.MinValue, 0, false, Guid.Empty, TimeSpan.Zero), when the wrapper is null,
        /// wraps a null string, or its text does not parse. TryParse is called without a format
        /// provider, so the culture-sensitive types follow the current culture.
        /// </summary>
        public static explicit operator string(LogFieldValue d) => d?._s;
        public static explicit operator DateTime?(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !DateTime.TryParse(d._s, out DateTime s)) ? (DateTime?)null : s;
        public static explicit operator DateTime(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !DateTime.TryParse(d._s, out DateTime s)) ? DateTime.MinValue : s;
        public static explicit operator int?(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !int.TryParse(d._s, out int s)) ? (int?)null : s;
        public static explicit operator int(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !int.TryParse(d._s, out int s)) ? 0 : s;
        public static explicit operator long?(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !long.TryParse(d._s, out long s)) ? (long?)null : s;
        public static explicit operator long(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !long.TryParse(d._s, out long s)) ? 0 : s;
        /// <summary>
        /// A boolean word in any letter case is tried first, then an integer where any non-zero
        /// value means true: "True" gives true, "0" gives false, "-3" gives true, "yes" gives null.
        /// </summary>
        public static explicit operator bool?(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null) ? (bool?)null : (bool.TryParse(d._s, out bool s) ? s : (int.TryParse(d._s, out int i) ? (bool?)(i != 0) : null));
        /// <summary>
        /// Same rules as the nullable cast, except text that is neither a boolean nor an integer
        /// gives false.
        /// </summary>
        public static explicit operator bool(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null) ? false : (bool.TryParse(d._s, out bool s) ? s : (int.TryParse(d._s, out int i) && i != 0));
        public static explicit operator double?(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !double.TryParse(d._s, out double s)) ? (double?)null : s;
        public static explicit operator double(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !double.TryParse(d._s, out double s)) ? 0 : s;
        public static explicit operator Guid?(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !Guid.TryParse(d._s, out Guid s)) ? (Guid?)null : s;
        public static explicit operator Guid(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !Guid.TryParse(d._s, out Guid s)) ? Guid.Empty : s;
        public static explicit operator TimeSpan?(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !TimeSpan.TryParse(d._s, out TimeSpan s)) ? (TimeSpan?)null : s;
        public static explicit operator TimeSpan(LogFieldValue d) => (d == (LogFieldValue)null || d._s == null || !TimeSpan.TryParse(d._s, out TimeSpan s)) ? TimeSpan.Zero : s;
    }

    public class LogFields : DynamicObject, IDictionary<string, string>
    {
        /// <summary>
        /// Set only by the constructor; every member that changes the contents, including the
        /// explicit ICollection ones, calls checkReadonly first and throws
        /// InvalidOperationException while this is true.
        /// </summary>
        private readonly bool _readonly;
        /// <summary>
        /// Because keys ignore case, "UserId" and "userid" name the same field: the indexer
        /// replaces the earlier value, while Add throws on such a duplicate.
        /// </summary>
        private readonly Dictionary<string, string> _dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public LogFields(bool readOnly = false) => _readonly = readOnly;

        public void Add(string key, string value)
        {
            checkReadonly();
            _dict.Add(key, value);
        }
        private void checkReadonly()
        {
            if (_readonly)
                throw new InvalidOperationException("Cannot add values to readonly dictionary");
        }
        public bool ContainsKey(string key) => _dict.ContainsKey(key);
        public ICollection<string> Keys => _dict.Keys;
        public bool Remove(string key)
        {
            checkReadonly();
            return _dict.Remove(key);
        }
        public bool TryGetValue(string key, out string value) => _dict.TryGetValue(key, out value);
        ICollection<string> IDictionary<string, string>.Values => _dict.Values;
        public int Count => _dict.Count;
        /// <summary>
        /// Reading a missing key returns null instead of throwing KeyNotFoundException; writing
        /// adds the entry or replaces the old one.
        /// </summary>
        public string this[string key] { get { _dict.TryGetValue(key, out string val); return val; } set { checkReadonly(); _dict[key] = value; } }

        void ICollection<KeyValuePair<string, string>>.Add(KeyValuePair<string, string> item) { checkReadonly(); ((IDictionary<string, string>)_dict).Add(item); }
        public void Clear() { checkReadonly(); _dict.Clear(); }
        int ICollection<KeyValuePair<string, string>>.Count => _dict.Count;
        bool ICollection<KeyValuePair<string, string>>.Contains(KeyValuePair<string, string> item) => ((IDictionary<string, string>)_dict).Contains(item);
        void ICollection<KeyValuePair<string, string>>.CopyTo(KeyValuePair<string, string>[] array, int arrayIndex) => ((IDictionary<string, string>)_dict).CopyTo(array, arrayIndex);
        bool ICollection<KeyValuePair<string, string>>.IsReadOnly => _readonly;
        bool ICollection<KeyValuePair<string, string>>.Remove(KeyValuePair<string, string> item) { checkReadonly(); return ((IDictionary<string, string>)_dict).Remove(item); }
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _dict.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _dict.GetEnumerator();

        /// <summary>
        /// Returns null when the key is absent, but a non-null wrapper around a null string when
        /// the key is present with a null value.
        /// </summary>
        public LogFieldValue GetValue(string name) => TryGetValue(name, out string s) ? (new LogFieldValue(s)) : (null);
        public string GetStr(string name) => TryGetValue(name, out string s) ? (s) : (null);
        public DateTime? GetDate(string name) => TryGetValue(name, out string s) && s != null && DateTime.TryParse(s, out DateTime res) ? res : (DateTime?)null;
        /// <summary>
        /// When the key is absent, s stays null and the result is null; otherwise a boolean word is
        /// tried before an integer, so "1" gives true and "0" gives false.
        /// </summary>
        public bool? GetBool(string name) => TryGetValue(name, out string s) && s != null && bool.TryParse(s, out bool res) ? res : (s != null && int.TryParse(s, out int ires) ? (ires != 0) : (bool?)null);
        public int? GetInt(string name) => TryGetValue(name, out string s) && s != null && int.TryParse(s, out int res) ? res : (int?)null;
        public long? GetLong(string name) => TryGetValue(name, out string s) && s != null && long.TryParse(s, out long res) ? res : (long?)null;
        public double? GetDouble(string name) => TryGetValue(name, out string s) && s != null && double.TryParse(s, out double res) ? res : (double?)null;
        public Guid? GetGuid(string name) => TryGetValue(name, out string s) && s != null && Guid.TryParse(s, out Guid res) ? res : (Guid?)null;

        public override IEnumerable<string> GetDynamicMemberNames() => _dict.Keys;
        /// <summary>
        /// Always reports success, so a dynamic read of an unknown name never throws; it yields a
        /// LogFieldValue wrapping null, whose casts then give null or defaults.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            _dict.TryGetValue(binder.Name, out string s);
            result = new LogFieldValue(s);
            return true;
        }

        /// <summary>
        /// Tabs inside values become spaces and values are trimmed so each pair stays one
        /// tab-separated token, the layout LogEvent.ParseOtherFields reads back. For a="1" and
        /// b="x\ty " the result is "a=1\tb=x y".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in _dict)
                sb.AppendFormat("{0}={1}\t", pair.Key, pair.Value?.Replace("\t"," ").Trim());

            // Drops the tab after the last pair; an empty dictionary gives an empty string.
            if (sb.Length > 0)
                sb.Length -= 1;
            return sb.ToString();
        }
    }
    #endregion
}
