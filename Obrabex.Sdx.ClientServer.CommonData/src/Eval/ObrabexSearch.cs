/*
 * Evaluates a search Query against one object of type T by reflection, and converts between
 * strings and typed values for XML. At construction, SdxObjectSearch builds a map from uppercased
 * search field names to property names. Search then stores the object in m_object and walks the
 * Expression tree, resolving each Clause through that map to a property whose value is read and
 * compared. Every clause check reads m_object, so Search must set it before any evaluation, and
 * one instance evaluates one object at a time. XmlConversionHelper parses and formats values with
 * culture-independent rules, falling back to a default value unless strict parsing is requested.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CommonData.Eval
{

    /// <summary>
    /// Holds three results and has no logic of its own; its public fields start out null.
    /// </summary>
    public class ActiveDEMInfoEagerResult
    {
        public System.Collections.Generic.List<ActiveDEMInfo> Suppressed;
        public ActiveDEMInfo SuppressedCombined;
        public ActiveDEMInfo Final;
    }

}
namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml;

    /// <summary>
    /// Placed on a property of the searched type to give that property a search field name other
    /// than its own name; InitFieldMap reads only FieldName from this attribute.
    /// </summary>
    public class ObrabexSearchFieldAttribute : Attribute
    {
        private string m_fieldName;
        private bool m_array = false;

        public ObrabexSearchFieldAttribute(string fieldName)
        {
            m_fieldName = fieldName;
        }

        public bool IsArray
        {
            get
            {
                return m_array;
            }
            set
            {
                m_array = value;
            }
        }
        public string FieldName
        {
            get
            {
                return m_fieldName;
            }
        }
    }

    /// <summary>
    /// Property lookups always go through typeof(T), so only properties declared on T are found,
    /// even when a derived object is searched.
    /// </summary>
    public class SdxObjectSearch<T>
    {
        #region Member variables
        Type m_type;
        private bool m_bIgnoreCase;
        /// <summary>
        /// The object under evaluation; Search sets it and every clause check reads it through
        /// reflection.
        /// </summary>
        protected T m_object;
        /// <summary>
        /// Maps uppercased search field names to property names. For example, a property Created
        /// with no attribute is stored under the key "CREATED", so a clause named "created"
        /// resolves to it.
        /// </summary>
        Dictionary<string, string> m_fieldMap = new Dictionary<string, string>();
        Dictionary<string, ObrabexSearchFieldAttribute> m_fieldMap2 = new Dictionary<string, ObrabexSearchFieldAttribute>();
        #endregion


        public SdxObjectSearch()
        {
            m_type = typeof(T);
            InitFieldMap();
        }

        public SdxObjectSearch(bool ignoreCase)
            : this()
        {
            m_bIgnoreCase = ignoreCase;
        }


        /// <summary>
        /// A missing or empty expression matches every object and returns true without reading any
        /// property.
        /// </summary>
        public virtual bool Search(T o, Obrabex.Sdx.ClientServer.CommonData.Search.Query search)
        {
            m_object = o;

            if ((search.Expression == null) || search.Expression.Data.Count == 0)
                return true;

            bool ret = this.SearchExpression(search.Expression);

            return ret;
        }

        /// <summary>
        /// Evaluates children in order with short circuit: under And the first false child stops
        /// the loop, and under Or the first true child does. The result is the last evaluated
        /// child's value, so And over [true, false, true] stops at the second child and returns
        /// false. An expression with no children returns false, unlike an empty top-level
        /// expression in Search. For operators other than And and Or, every child is evaluated and
        /// the last result is returned.
        /// </summary>
        private bool SearchExpression(Expression expr)
        {
            bool searchSuccess = false;

            foreach (Subexpression data in expr.Data)
            {
                if (data is Clause)
                {
                    searchSuccess = CheckClause(data as Clause);

                    if (expr.Operator == Operator.And && !searchSuccess)
                        break;
                    if (expr.Operator == Operator.Or)
                    {
                        if (searchSuccess)
                            break;
                    }
                }

                if (data is Expression)
                {
                    searchSuccess = SearchExpression(data as Expression);

                    if (expr.Operator == Operator.And && !searchSuccess)
                        break;
                    if (expr.Operator == Operator.Or)
                    {
                        if (searchSuccess)
                            break;
                    }
                }
            }

            return searchSuccess;
        }

        /// <summary>
        /// Resolves the clause name to a property. If the property type implements
        /// IObrabexSearchable, the clause is handed to the property value, and a null value is no
        /// match; otherwise the value is compared according to the clause type. An unknown field
        /// name throws ArgumentException from GetField, and clause types not handled below return
        /// false.
        /// </summary>
        private bool CheckClause(Clause c)
        {
            string fieldName = GetField(c.Name);

            PropertyInfo pi = m_type.GetProperty(fieldName);
            if (typeof(IObrabexSearchable).IsAssignableFrom(pi.PropertyType))
            {
                IObrabexSearchable pObject = pi.GetValue(m_object, null) as IObrabexSearchable;
                return pObject != null && pObject.Search(c);
            }
            else
            {
                if (c is DateRangeClause)
                {
                    DateRangeClause dateClause = c as DateRangeClause;
                    // A collection of DateTime matches when any element lies in the range; both
                    // bounds are inclusive, so a value equal to NotAfter still matches.
                    var e = IsEnumerable<DateTime>(fieldName);
                    if (e != null)
                    {
                        foreach (DateTime dt in e)
                        {
                            if ((dt >= dateClause.NotBefore) && (dt <= dateClause.NotAfter))
                                return true; // found matching here
                        }
                        return false; // not found
                    }
                    else
                    {
                        // A Nullable<DateTime> with no value never matches; a plain DateTime is
                        // unboxed directly.
                        if (pi.PropertyType.IsGenericType && pi.PropertyType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                        {
                            DateTime? dt = (DateTime?)this.GetPropertyValue(fieldName);
                            return dt.HasValue && ((dt.Value >= dateClause.NotBefore) && (dt.Value <= dateClause.NotAfter));
                        }
                        else
                        {
                            DateTime dt = (DateTime)GetPropertyValue(fieldName);
                            return (dt >= dateClause.NotBefore) && (dt <= dateClause.NotAfter);
                        }
                    }
                }
                else if (c is StringMatchClause)
                {
                    StringMatchClause stringClause = c as StringMatchClause;
                    // A string property is IEnumerable<char>, not IEnumerable<string>, so it takes
                    // the single-value branch; only string collections are checked element by
                    // element. Comparison is ordinal and ignores case, and a null or empty single
                    // value never matches.
                    var e = IsEnumerable<string>(fieldName);
                    if (e != null)
                    {
                        foreach (string s in e)
                        {
                            if (s.Equals(stringClause.Value, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                        return false;
                    }
                    else
                    {
                        string str = (string)GetPropertyValue(fieldName);
                        if (string.IsNullOrEmpty(str))
                        {
                            return false;
                        }
                        return str.Equals(stringClause.Value, StringComparison.OrdinalIgnoreCase);
                    }
                }
                else if (c is StringFreeTextClause)
                {
                    // Free text is a substring test after lowercasing both sides with the
                    // invariant culture; a collection matches when any element contains the value.
                    StringFreeTextClause stringClause = c as StringFreeTextClause;
                    var e = IsEnumerable<string>(fieldName);
                    if (e != null)
                    {
                        foreach (string s in e)
                        {
                            if (s.ToLowerInvariant().Contains(stringClause.Value.ToLowerInvariant()))
                                return true;
                        }
                        return false;
                    }
                    else
                    {
                        string str = (string)GetPropertyValue(fieldName);
                        if (string.IsNullOrEmpty(str))
                        {
                            return false;
                        }
                        // HACK-ALERT comparing with string.Contains() case insensitively is a hack which converts strings
                        // to lowercase, leading to many bugs. For the time being, It is better than nothing.
                        return str.ToLowerInvariant().Contains(stringClause.Value.ToLowerInvariant());
                    }
                }
                else if (c is StringWildcardMatchClause)
                {
                    // Turns the wildcard pattern into an anchored regular expression: the pattern
                    // is escaped first, then % becomes .* and the escaped ? becomes a
                    // single-character dot. For example, "ab%c?" escapes to "ab%c\?" and ends as
                    // "^ab.*c.$", which matches "abXYcZ" but not "abXYc". Matching ignores case
                    // and must cover the whole value.
                    string str = Regex.Replace(Regex.Escape((c as StringWildcardMatchClause).Value), "\\%", ".*");
                    str = str.Replace("\\?", ".");
                    str = string.Format("^{0}$", str);

                    Regex r = new Regex(str, RegexOptions.IgnoreCase);
                    var e = IsEnumerable<string>(fieldName);
                    if (e != null)
                    {
                        foreach (string s in e)
                        {
                            if (Regex.IsMatch(s, str, RegexOptions.IgnoreCase))
                                return true;
                        }
                        return false;
                    }
                    else
                    {
                        string s = (string)GetPropertyValue(fieldName);
                        // A null single value never matches.
                        return s != null && r.IsMatch(s);
                    }
                }
                else if (c is IntMatchClause)
                {
                    IntMatchClause cl = c as IntMatchClause;
                    // GetPropertyValue returns bool properties as 1 or 0, so an int match of 1
                    // matches true; any other property type must unbox to exactly int.
                    int val = (int)GetPropertyValue(fieldName);
                    return cl.Value == val;
                }
                else if (c is IntRangeClause)
                {
                    // Both bounds are inclusive: with NotBefore 5 and NotAfter 10, the values 5, 7
                    // and 10 match and 11 does not.
                    int val = (int)GetPropertyValue(fieldName);
                    return val >= (c as IntRangeClause).NotBefore && val <= (c as IntRangeClause).NotAfter;
                }
                else if (c is GuidMatchClause)
                {
                    return Object.Equals((Guid)GetPropertyValue(fieldName), (c as GuidMatchClause).Value);
                }
                else if (c is DoubleMatchClause)
                {
                    // Exact double equality, with no tolerance.
                    double val = (double)GetPropertyValue(fieldName);
                    return (val == (c as DoubleMatchClause).Value);
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the property value as IEnumerable&lt;P&gt; when the declared property type
        /// implements that interface, otherwise null. A property of that type holding null also
        /// yields null, which sends the caller down its single-value branch.
        /// </summary>
        private IEnumerable<P> IsEnumerable<P>(string memberName)
        {
            Type t = typeof(T);
            PropertyInfo pi = t.GetProperty(memberName);
            if (typeof(IEnumerable<P>).IsAssignableFrom(pi.PropertyType))
            {
                return pi.GetValue(m_object, null) as IEnumerable<P>;
            }
            return null;
        }

        /// <summary>
        /// Uppercases the clause name the same way InitFieldMap uppercased its keys, which makes
        /// field names case-insensitive.
        /// </summary>
        private string GetField(string fieldName)
        {
            string targetFieldName;
            if (m_fieldMap.TryGetValue(fieldName.ToUpper(), out targetFieldName))
                return targetFieldName;

            throw new ArgumentException(string.Format("field {0} not in field map", fieldName));
        }

        /// <summary>
        /// Registers each public property once: under its attribute field name if it has
        /// ObrabexSearchFieldAttribute, otherwise under its own name. Keys are uppercased before
        /// Dictionary.Add, so two names that differ only in case make the constructor throw
        /// ArgumentException.
        /// </summary>
        private void InitFieldMap()
        {
            foreach (PropertyInfo pi in m_type.GetProperties())
            {
                ObrabexSearchFieldAttribute attr = (ObrabexSearchFieldAttribute)Attribute.GetCustomAttribute(pi, typeof(ObrabexSearchFieldAttribute));
                if (attr != null)
                {
                    m_fieldMap.Add(attr.FieldName.ToUpper(), pi.Name);
                }
                else
                {
                    m_fieldMap.Add(pi.Name.ToUpper(), pi.Name);
                }
            }
        }

        /// <summary>
        /// Throws when typeof(T) has no public property of that name; bool values come back as a
        /// boxed int, 1 or 0, so the int clauses can test them.
        /// </summary>
        private object GetPropertyValue(string name)
        {
            PropertyInfo cu = m_type.GetProperty(name);
            if (cu == null)
            {
                throw new ArgumentOutOfRangeException("Failed to read ProperyInfo for " + name);
            }
            if (cu.PropertyType == typeof(bool))
                return (bool)cu.GetValue(m_object, null) ? 1 : 0;
            else
                return cu.GetValue(m_object, null);
        }
    }


    #region XmlConversionHelper

    /// <summary>
    /// This provides conversions consistent across .NET framework versions. Do not use generic serialization here!
    /// </summary>
    public static class XmlConversionHelper
    {
        /// <summary>
        /// Parses v as T with invariant rules, and a null string always gives defaultValue. When
        /// strict is set, a bad string makes the matching Parse method throw; otherwise a failed
        /// parse falls through to defaultValue. Types not handled below also return defaultValue.
        /// </summary>
        public static T Convert<T>(string v, bool strict, T defaultValue = default(T))
        {
            if (v == null) return defaultValue;
            if (typeof(T) == typeof(string)) return (T)(object)v;
            if (typeof(T) == typeof(int))
            {
                if (strict) return (T)(object)int.Parse(v); // int.Parse does NOT support parsing hexadecimals
                int value;
                if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return (T)(object)value;
            }
            if (typeof(T) == typeof(long))
            {
                if (strict) return (T)(object)long.Parse(v, CultureInfo.InvariantCulture); // long.Parse does NOT support parsing hexadecimals
                long value;
                if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return (T)(object)value;
            }
            if (typeof(T) == typeof(double))
            {
                if (strict) return (T)(object)double.Parse(v, CultureInfo.InvariantCulture);
                double value;
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return (T)(object)value;
            }
            if (typeof(T) == typeof(Guid))
            {
                if (strict) return (T)(object)Guid.Parse(v);
                Guid value;
                if (Guid.TryParse(v, out value)) return (T)(object)value;
            }
            if (typeof(T) == typeof(bool))
            {
                // Non-strict bool accepts "true" or "false" in any case and otherwise reads the
                // string as an int. So "1" gives true, while "0" or an unparseable string gives
                // false rather than defaultValue.
                if (strict) return (T)(object)bool.Parse(v);
                bool value;
                if (bool.TryParse(v, out value)) return (T)(object)value;
                return (T)(object)(XmlConversionHelper.Convert<int>(v, false) != 0);
            }
            if (typeof(T) == typeof(TimeSpan))
            {
                // Tries three forms in order: a bare integer counts as seconds ("90" gives 1
                // minute 30 seconds), then TimeSpan text such as "00:01:30", then an XML duration
                // such as "PT90S". Only a failure of the last form is rethrown in strict mode.
                int v2;  // supported by C#6 only: "if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v2))" etc...
                if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out v2)) return (T)(object)TimeSpan.FromSeconds(v2);
                TimeSpan v5;
                if (TimeSpan.TryParse(v, CultureInfo.InvariantCulture, out v5)) return (T)(object)v5;
                try
                {
                    TimeSpan v7 = System.Xml.XmlConvert.ToTimeSpan(v);   // supports XML duration formats
                    return (T)(object)v7;
                }
                catch (FormatException) { if (strict) throw; }
            }
            if (typeof(T) == typeof(DateTime))
            {
                // RoundtripKind keeps the Kind implied by the text, so a value ending in Z parses
                // as UTC.
                if (strict) return (T)(object)DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                DateTime value;
                if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value)) return (T)(object)value;
            }
            if (typeof(T).IsEnum)
            { // supports flags where parts are separated by space or comma  
                try
                {
                    // Numeric values are parsed with long.TryParse(), anything else is parsed by name;
                    // if that fails, defaultValue is returned (or the exception rethrown when strict).
                    long value;
                    // Numeric text is converted directly, even when no enum member has that value.
                    // Names are matched ignoring case, and spaces become commas, so a flags value
                    // written as "A B" parses as "A,B".
                    if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return (T)Enum.ToObject(typeof(T), value);
                    return (T)Enum.Parse(typeof(T), v.Trim().Replace(" ", ",").Replace(",,", ","), true);
                }
                catch (ArgumentException) { if (strict) throw; }
                catch (InvalidCastException) { if (strict) throw; }
            }
            return defaultValue;
        }

        /// <summary>
        /// Formats v so that Convert&lt;T&gt; reads it back: XmlConvert forms for numbers, bool,
        /// DateTime and TimeSpan, and space-separated names for enums.
        /// </summary>
        public static string ToString<T>(T v)
        {
            if (typeof(T) == typeof(string)) return (v as string);
            if (typeof(T) == typeof(int)) return System.Xml.XmlConvert.ToString((int)(object)v);
            if (typeof(T) == typeof(long)) return XmlConvert.ToString((long)(object)v);
            if (typeof(T) == typeof(double)) return XmlConvert.ToString((double)(object)v);
            if (typeof(T) == typeof(Guid)) return v.ToString();
            // A flags enum prints as "A, B"; replacing the comma gives "A  B", and collapsing the
            // double space gives "A B", the form Convert accepts.
            if (typeof(T).IsEnum) return v.ToString().Replace(",", " ").Replace("  ", " ");
            if (typeof(T) == typeof(bool)) return XmlConvert.ToString((bool)(object)v);
            if (typeof(T) == typeof(DateTime)) return XmlConvert.ToString((DateTime)(object)v, XmlDateTimeSerializationMode.RoundtripKind);
            if (typeof(T) == typeof(TimeSpan)) return XmlConvert.ToString((TimeSpan)(object)v);
            // Other types fall back to ToString, and null gives null.
            if (v == null) return null; return v.ToString();
        }
    }

    #endregion

}
