/*
 * Describes how a trace event code is logged (its severity, format string, expected argument count
 * and length limit), read from an attribute on the enum field. GetFormat resolves a code to its
 * attribute through reflection once, then serves it from a locked cache. When the field has no
 * attribute, it creates an Information-level one whose format is the code's name. A separate table
 * links message strings to attributes by reference, so a later lookup with the same string
 * instance can recover the attribute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Obrabex.Common.Diagnostics
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class TraceEventFormatAttribute : Attribute
    {
        /// <summary>
        /// ConditionalWeakTable matches keys by reference, not by content, and drops an entry once
        /// its string is no longer reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<string, TraceEventFormatAttribute> s_stringToAttribute = new ConditionalWeakTable<string, TraceEventFormatAttribute>();
        private static readonly Dictionary<ValueType, TraceEventFormatAttribute> s_formatCache = new Dictionary<ValueType, TraceEventFormatAttribute>();

        public bool HasFields { get; set; } = true;

        public TraceEventFormatAttribute(TraceEventType type, string format) : this(type, format, 0) { }
        public TraceEventFormatAttribute(TraceEventType type, string format, int arguments) : this(type, format, arguments, -1) { }
        public TraceEventFormatAttribute(TraceEventType type, string format, int arguments, int lengthLimit)
        {
            EventType = type;
            FormatString = format;
            ArgumentCount = arguments;
            LengthLimit = lengthLimit;
            // Every constructor ends here, so HasFields becomes arguments > 0, replacing the
            // initializer's true. A named HasFields argument on the attribute is applied
            // afterwards and takes effect.
            HasFields = arguments > 0;
        }

        public TraceEventType EventType { get; set; }
        public string FormatString { get; set; }
        public int ArgumentCount { get; set; }
        public int LengthLimit { get; set; }
        public string Tag { get; set; }

        internal static TraceEventFormatAttribute FindAssociatedAttribute(string message)
        {
            if (message != null)
            {
                lock (s_stringToAttribute)
                {
                    if (s_stringToAttribute.TryGetValue(message, out TraceEventFormatAttribute res))
                        return res;
                }
            }
            return null;
        }
        public static void RegisterAssociatedAttribute(string message, TraceEventFormatAttribute attr)
        {
            if (message != null && attr != null)
            {
                lock (s_stringToAttribute)
                {
                    // The first attribute registered for a string instance is kept, and later
                    // registrations for it are ignored.
                    if (!s_stringToAttribute.TryGetValue(message, out TraceEventFormatAttribute _))
                        s_stringToAttribute.Add(message, attr);
                }
            }
        }

        public static TraceEventFormatAttribute GetFormat<EventCode>(EventCode enumValue) where EventCode : struct
            => GetFormat(typeof(EventCode), enumValue);
        public static TraceEventFormatAttribute GetFormat(Type enumType, ValueType enumValue)
        {
            TraceEventFormatAttribute res;
            lock (s_formatCache)
            {
                // Boxed enum keys compare by type and value, so equal numbers from different enum
                // types are cached separately.
                if (s_formatCache.TryGetValue(enumValue, out res))
                    return res;
            }

            // ToString gives the member name. Combined flags or undefined values give text such as
            // "A, B" or a number, which matches no field and leads to the fallback.
            string s = enumValue.ToString();
            if (enumType.GetField(s.Trim())?.GetCustomAttributes(typeof(TraceEventFormatAttribute), false) is TraceEventFormatAttribute[] attrs && attrs.Length > 0)
                res = attrs[0];
            else
                res = new TraceEventFormatAttribute(TraceEventType.Information, s);

            // The lookup and the store use separate locks, so two threads can both compute a
            // result, and the later store replaces the earlier one.
            lock (s_formatCache)
            {
                s_formatCache[enumValue] = res;
            }
            return res;
        }
    }
}
