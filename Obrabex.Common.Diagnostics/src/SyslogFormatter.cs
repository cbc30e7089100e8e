/*
 * Fills syslog header and message templates from a LogEvent, where each placeholder in braces
 * takes the form {(type)name|default:format}, e.g. {(int)$pri} or {$now:yyyy-MM-dd}. A placeholder
 * value comes first from the caller's field provider, then from the built-in names starting with
 * $, then from fields parsed out of the event, and last from the default after the pipe. An
 * optional type conversion and .NET format specifier are then applied, and in RFC5424 header text
 * the result is escaped as a structured-data parameter value. Every Translate regex replacement is
 * finally run over the whole text, by default turning control characters into spaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrabex.Common.Diagnostics
{
    public class SyslogFormatter
    {
        readonly SyslogConfiguration _config;

        public SyslogFormatter(SyslogConfiguration config)
        {
            _config = config;
        }

        public string AppName = "obrabex";

        public string Host = Environment.MachineName;

        public int Facility = 1;

        public string HeaderFormat;

        public string MsgFormat;

        /// <summary>
        /// Group 1 is an optional (type), group 2 the name with an optional |default, group 3 the
        /// colon and format; because the name is lazy, the first colon starts the format, so
        /// {$now:HH:mm} gives name $now and format ":HH:mm".
        /// </summary>
        readonly Regex _regex = new Regex(@"{(\(\w+\))?(.*?)(:.*?)?}");

        public string ProcId = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Applied in list order to the finished text; the default entry replaces each character
        /// from U+0000 to U+001F, newline included, with a space.
        /// </summary>
        public List<KeyValuePair<Regex, string>> Translate = new List<KeyValuePair<Regex, string>>
        {
            new KeyValuePair<Regex, string>(new Regex("[\\u0000-\\u001f]"), " ")
        };

        static readonly char[] s_sdParamEscape = { '"', ']', '\\' };

        /// <summary>
        /// Returns true and sets value when the named field exists.
        /// </summary>
        public delegate bool FieldProviderDelegate(string fieldName, out object value);

        /// <summary>
        /// A null dictionary gives a null provider, which Format treats as every field missing.
        /// </summary>
        public static FieldProviderDelegate ToFieldProvider(IReadOnlyDictionary<string, object> dict)
        {
            if (dict != null)
                return (string s, out object v) => dict.TryGetValue(s, out v);
            return null;
        }

        public static FieldProviderDelegate ToFieldProvider(IDictionary<string, object> dict)
        {
            if (dict != null)
                return (string s, out object v) => dict.TryGetValue(s, out v);
            return null;
        }

        /// <summary>
        /// Format a log event to a syslog event. 
        /// </summary>
        /// <param name="ev">Must be non-null:ish.</param>
        /// <param name="fields">May be null (all fields considered missing)</param>
        /// <returns>Event with format for "syslog id" and "msg" set.</returns>
        public SyslogEvent Format(LogEvent ev, FieldProviderDelegate fields)
        {
            return new SyslogEvent
            {
                Header = Format(SyslogMessagePart.Header, HeaderFormat, ev, fields),
                Msg = Format(SyslogMessagePart.Msg, MsgFormat, ev, fields)
            };
        }

        /// <summary>
        /// Format a log event to either a syslog header or msg.
        /// </summary>
        /// <returns>May be null, if part is Msg and format is null</returns>
        public string Format(SyslogMessagePart part, string format, LogEvent ev, FieldProviderDelegate fields)
        {
            if (ev == null)
                return null;

            SysLogSeverity severity;

            // Event types not listed here, such as Start or Stop, map to Notice.
            switch (ev.EventType)
            {
                case TraceEventType.Information:
                    severity = SysLogSeverity.Informational;
                    break;
                case TraceEventType.Warning:
                    severity = SysLogSeverity.Warning;
                    break;
                case TraceEventType.Verbose:
                    severity = SysLogSeverity.Debug;
                    break;
                case TraceEventType.Critical:
                    severity = SysLogSeverity.Critical;
                    break;
                case TraceEventType.Error:
                    severity = SysLogSeverity.Error;
                    break;
                default:
                    severity = SysLogSeverity.Notice;
                    break;
            }

            var header = part == SyslogMessagePart.Header;

            LogFields lf = null;

            // If the whole message body is the human readable bit, do a shortcut

            string ret;
            // A message part with an empty format or exactly "$message" is the raw event message;
            // it skips placeholder expansion but still passes through Translate.
            if (header == false && (string.IsNullOrEmpty(format) || format == "$message"))
            {
                ret = ev.Message;
            }
            else
            {
                // General loop for populating format string with template param values that are format-strings.

                ret = _regex.Replace(format, delegate(Match v)
                {
                    var type = v.Groups[1].Value;
                    var name = v.Groups[2].Value;
                    var format2 = v.Groups[3].Value;
                    var def = "";

                    // NOTE: defaults are cut off here
                    int ix;
                    // Splits at the first pipe, so {user|anon} gives name user and default anon; a
                    // default cannot hold a colon or closing brace, because the regex ends it
                    // there.
                    if ((ix = name.IndexOf('|')) >= 0)
                    {
                        def = name.Substring(ix + 1);
                        name = name.Substring(0, ix);
                    }

                    // Pick first available source of template param

                    object obj;
                    // Escaping applies only to header text in RFC5424 format.
                    var escapeSdMessage = _config.Format == SyslogFormat.RFC5424 & header;

                    // A field from the provider wins over the built-in names, so a caller can
                    // override $host, for example.
                    if (fields == null || !fields(name, out obj))
                    {
                        // Built-in names are compared lower-cased, so $PRI also works; the
                        // provider and parsed fields are looked up with the name as written.
                        var key = name.ToLowerInvariant();

                        if (key == "$pri")
                        {
                            // E.g. facility 1 with a severity whose value is 3 gives 1 * 8 + 3 =
                            // 11.
                            obj = this.Facility * 8 + (int)severity;
                        }
                        else if (key == "$now")
                        {
                            obj = DateTime.Now;
                        }
                        else if (key == "$utcnow")
                        {
                            obj = DateTime.UtcNow;
                        }
                        else if (key == "$msg" || key == "$message")
                        {
                            obj = ev.Message;
                        }
                        else if (key == "$host")
                        {
                            // An empty host becomes "-", and a longer one is cut to its first 48
                            // characters.
                            if (string.IsNullOrEmpty(Host))
                                obj = "-";
                            else if (Host.Length > 48)
                                obj = Host.Substring(0, 48);
                            else
                                obj = Host;
                        }
                        else if (key == "$procid")
                        {
                            obj = ProcId;
                        }
                        else if (key == "$appname")
                        {
                            obj = AppName;
                        }
                        else if (key == "$id")
                        {
                            obj = ev.EventNo;
                        }
                        else if (key == "$type")
                        {
                            obj = ev.EventType;
                        }
                        else if (key == "$severity")
                        {
                            obj = severity;
                        }
                        else if (key == "$source")
                        {
                            obj = ev.Source;
                        }
                        else if (key == "$datetime")
                        {
                            obj = ev.TimeUtc;
                        }
                        else if (key == "$tsutc")
                        {
                            obj = TimeFormatter.FormatTime(ev.TimeUtc, ev.Ticks, 6, false);
                        }
                        else if (key == "$tslocal")
                        {
                            obj = TimeFormatter.FormatTime(ev.TimeUtc, ev.Ticks, 6, true);
                        }
                        else if (key == "$mfields")
                        {
                            // Builds space-separated name="value" pairs, e.g. fields A and x"y
                            // give a="x\"y".
                            var sb = new StringBuilder();
                            foreach (var kvp in ev.ParseMessageFields())
                            {
                                if (sb.Length > 0)
                                    sb.Append(" ");

                                sb.AppendFormat("{0}=\"{1}\"", paramName(kvp.Key), escapeParamValue(kvp.Value));
                            }
                            obj = sb.ToString();

                            // Message fields are already escaped, skip escaping them again

                            escapeSdMessage = false;
                        }
                        else
                        {
                            // Structured messages fields or defaults
                            lf = lf ?? ev.ParseFields();

                            string stringValue;
                            if (lf.TryGetValue(name, out stringValue))
                                obj = stringValue;
                            else
                                obj = def;
                        }
                    }

                    string res;

                    try
                    {
                        // Unknown type names leave the value unchanged; a string that cannot be
                        // parsed throws FormatException, giving an empty result, while other
                        // conversion exceptions leave the method.
                        switch (type.Trim(new[] { '(', ')' }))
                        {
                            case "int":  obj = Convert.ToInt32(obj, CultureInfo.InvariantCulture); break;
                            case "long": obj = Convert.ToInt64(obj, CultureInfo.InvariantCulture); break;
                            case "datetime": obj = Convert.ToDateTime(obj, CultureInfo.InvariantCulture); break;
                            case "utc": obj = Convert.ToDateTime(obj, CultureInfo.InvariantCulture).ToUniversalTime(); break;
                            case "local": obj = Convert.ToDateTime(obj, CultureInfo.InvariantCulture).ToLocalTime(); break;
                            case "string": obj = Convert.ToString(obj, CultureInfo.InvariantCulture); break;
                        }

                        if (string.IsNullOrEmpty(format2))
                            res = Convert.ToString(obj, CultureInfo.InvariantCulture);
                        else
                            res = string.Format(CultureInfo.InvariantCulture, "{0" + format2 + "}", obj);

                        // Escapes only when one of the three special characters is present.
                        if (escapeSdMessage && res != null && res.IndexOfAny(s_sdParamEscape) >= 0)
                            res = escapeParamValue(res);
                    }
                    catch (FormatException) // crap format string
                    {
                        res = "";
                    }

                    return res;
                });
            }

            // Text replacements, cannot break parsing of structured data

            if (Translate != null)
                foreach (var translation in Translate)
                    ret = translation.Key.Replace(ret, translation.Value);

            return ret;
        }

        /// <summary>
        /// Checks and keeps only the first 32 characters: spaces, control characters, characters
        /// from '~' up, '=', ']' and '"' become underscores, and the rest are lower-cased, so "User
        /// Name" becomes "user_name".
        /// </summary>
        static string paramName(string name)
        {
            // Max 32 printable chars excl [\] " =
            // Otherwise strip out illegal chars.

            if (string.IsNullOrEmpty(name))
                return "_";

            var cs = name.ToCharArray();

            for (var i = 0; i < cs.Length && i < 32; i++)
            {
                var c = cs[i];

                if (c <= 32 || c >= 126 || c == '=' || c == ']' || c == '\"')
                    cs[i] = '_';
                else
                    cs[i] = char.ToLowerInvariant(cs[i]);
            }

            return new string(cs, 0, Math.Min(cs.Length, 32));
        }

        /// <summary>
        /// Backslashes are doubled first so those added before ] and " are not doubled again; e.g.
        /// a]b\ becomes a\]b\\.
        /// </summary>
        static string escapeParamValue(string ret)
        {
            // "param-value = UTF-8-STRING ; characters '"', '\', and ']' MUST be escaped."

            return
                ret.Replace("\\", "\\\\")
                   .Replace("]", "\\]")
                   .Replace("\"", "\\\"");
        }
    }
}
