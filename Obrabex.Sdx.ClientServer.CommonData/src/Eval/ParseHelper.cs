/*
 * Parsing helpers for rule and engine settings: integers, flag enums, pipe-separated hints,
 * numeric ranges, boolean expressions, semicolon-separated tags, truncation and loose booleans.
 * Integer parsing goes through TryParseInt with the invariant culture, so results do not depend on
 * the machine's locale. SimpleWildcard turns shell-style patterns with an optional "!" into
 * anchored, case-insensitive regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrabex.Sdx.ClientServer.CommonData.Eval
{
    public static class ParseHelper
    {
        public static bool TryParseInt(string text, out int n)
        {
            // Text must not be null. A 0x or 0X prefix switches to hex with no sign allowed, e.g.
            // "0x1F" gives 31 and "0xFFFFFFFF" gives -1.
            if (text.StartsWith(@"0x",StringComparison.OrdinalIgnoreCase))
              return int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n);
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }

        public static int ParseInt(string text, int defaultVault = 0)
        {
            int val;
            // Any failure, including overflow, returns the default instead of throwing.
            return TryParseInt(text, out val) ? val : defaultVault;
        }

        public static T ParseEnum<T>(string value, T defaultValue) where T : struct
        {
            if (value == null)
                return defaultValue;
            T val;
            // Runs of whitespace, pipes, commas and semicolons become single commas, so "Content;
            // MetaData" parses as Content | MetaData. Names ignore case, and an unknown name
            // returns the default.
            if (Enum.TryParse(Regex.Replace(value, @"[\s\|,;]+", @","), true, out val))
                return val;
            return defaultValue;
        }

        public static IEnumerable<KeyValuePair<string, string>> ParseHint(string hint)
        {
            // Splits on "|", dropping empty parts, then on the first "=" only. For example,
            // "min=2|unique|norm=a=b" yields (min, 2), (unique, empty) and (norm, a=b). A null
            // hint yields nothing, and nothing is trimmed.
            foreach (string[] kv in (hint ?? string.Empty).Split(new[] { @"|" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(new[] { @"=" }, 2, StringSplitOptions.None)))
            {
                string val = kv.Length == 2 ? kv[1] : string.Empty;
                yield return new KeyValuePair<string, string>(kv[0], val);
            }
        }

        /// <summary>
        /// "3..7" gives 3 and 7, "..7" gives defaultMin and 7, "3.." gives 3 and int.MaxValue, and
        /// "5" gives 5 and 5. Text containing ".." returns true even if neither side parses; null
        /// or a single unparsable number returns false.
        /// </summary>
        public static bool RangeParse(string range, int defaultMin, out int r1, out int r2)
        {
            r1 = defaultMin;
            r2 = int.MaxValue;
            if (range == null)
                return false;
            int ix = range.IndexOf(@"..", StringComparison.Ordinal);
            if (ix < 0)
            {
                int one;
                if (TryParseInt(range, out one))
                {
                    r1 = r2 = one;
                    return true;
                }
                return false;
            }
            int val;
            if (TryParseInt(range.Substring(0, ix), out val))
                r1 = val;
            if (TryParseInt(range.Substring(ix + 2), out val))
                r2 = val;
            return true;
        }

        /// <summary>
        /// Same grammar as the overload above, but a missing or unparsable bound stays null, e.g.
        /// "..7" gives null and 7.
        /// </summary>
        public static bool RangeParse(string range, out int? r1, out int? r2)
        {
            r1 = r2 = null;
            if (range == null)
                return false;
            int ix = range.IndexOf(@"..", StringComparison.Ordinal);
            if (ix < 0)
            {
                int val;
                if (TryParseInt(range, out val))
                {
                    r1 = r2 = val;
                    return true;
                }
                return false;
            }
            int val2;
            if (TryParseInt(range.Substring(0, ix), out val2))
                r1 = val2;
            if (TryParseInt(range.Substring(ix + 2), out val2))
                r2 = val2;
            return true;
        }

        /// <summary>
        /// ";", "," and "|" separate alternatives, "+" joins terms within one, and a leading "!"
        /// negates a term. With a true and b false, "a+!b" is true and "a+b;!a" is false. Blank
        /// text is true, and so is an alternative of only empty terms such as "+". getValue is not
        /// called after a group's first false term or after the first true group.
        /// </summary>
        public static bool EvalBoolean(string expression, Func<string, bool> getValue)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return true;
            foreach (string or in expression.Split(';', ',', '|'))
            {
                string orTrimmed = or.Trim();
                if (orTrimmed.Length == 0)
                    continue;
                bool r = true;
                foreach (string and in orTrimmed.Split('+'))
                {
                    string andTrimmed = and.Trim();
                    if (andTrimmed.Length == 0)
                        continue;
                    bool negate = andTrimmed[0] == '!';
                    if (negate)
                        andTrimmed = andTrimmed.Substring(1);
                    r = getValue(andTrimmed);
                    if (negate)
                        r = !r;
                    if (!r)
                        break;
                }
                if (r)
                    return true;
            }
            return false;
        }

        public static string[] ParseTags(string semicolonSeparatedTags)
        {
            List<string> tags = new List<string>();
            if (semicolonSeparatedTags == null)
                return null;
            var sr = new StringReader(semicolonSeparatedTags);
            int n;
            string tag;
            StringBuilder sb = new StringBuilder();
            // ";;" is a literal ";" inside a tag, leading whitespace is dropped, trailing
            // whitespace kept, and empty tags skipped. For example, "a;;b; c ;" yields "a;b" and
            // "c ". Null input returns null, not an empty array.
            while ((n = sr.Read()) != -1)
            {
                if (sb.Length == 0 && Char.IsWhiteSpace((char)n))
                    continue;
                if (n == ';')
                {
                    if (sr.Peek() == ';')
                    {
                        sb.Append((char)sr.Read());
                    }
                    else
                    {
                        tag = sb.ToString().TrimStart();
                        if (tag.Length > 0) tags.Add(tag);
                        sb.Length = 0;
                    }
                    continue;
                }
                sb.Append((char)n);
            }
            tag = sb.ToString().TrimStart();
            if (tag.Length > 0) tags.Add(tag);
            sb.Length = 0;
            return tags.ToArray();
        }

        /// <summary>
        /// A result that is cut is exactly length characters including the suffix, e.g. "abcdefgh"
        /// with 5 gives "ab...". When length does not exceed the suffix length, the text is only
        /// cut, e.g. 2 gives "ab".
        /// </summary>
        public static string Ellipsis(string text, int length, string suffix = "...")
        {
            if (text == null)
                return null;
            if (text.Length <= length)
                return text;
            int suffixLen = (suffix ?? string.Empty).Length;
            if (length <= suffixLen)
                return text.Substring(0, length);
            return text.Substring(0, length - suffixLen) + suffix;
        }

        public static bool ParseBool(string value, bool def)
        {
            if (string.IsNullOrEmpty(value))
                return def;
            if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (value.Equals("false", StringComparison.OrdinalIgnoreCase))
                return false;
            // Numbers also count: "0" is false, "5" is true, and unparsable text such as "yes"
            // returns def.
            return ParseInt(value, def ? 1 : 0) != 0;
        }
    }

    public struct SimpleWildcard
    {
        public SimpleWildcard(string s, RegexOptions options= RegexOptions.IgnoreCase | RegexOptions.CultureInvariant )
        {
            // Trimming comes before the "!" check, so " !*.tmp" is still negated.
            s = s.Trim();
            _not = false;
            if (s.StartsWith(@"!", StringComparison.Ordinal))
            {
                s = s.Substring(1);
                _not = true;
            }
            _wildcard = new Regex(wildcardToRegex(s), options);
        }

        private readonly bool _not;
        private readonly Regex _wildcard;

        private static string wildcardToRegex(string wildcard)
        {
            var sb = new StringBuilder(wildcard.Length);
            sb.Append(@"^");
            wildcard2regex(wildcard, sb);
            sb.Append(@"$");
            return sb.ToString();
        }

        private static void wildcard2regex(string wildcard, StringBuilder s)
        {
            // Repeated stars collapse, so "a**b" gives the same expression as "a*b".
            while (wildcard.Contains(@"**"))
                wildcard = wildcard.Replace(@"**", @"*");
            foreach (var c in wildcard)
            {
                switch (c)
                {
                    case '*':
                        s.Append(".*?");
                        break;

                    case '?':
                        s.Append('.');
                        break;

                    // Escape .NET regex chars:
                    // *, ? will be handled above, the others from https://msdn.microsoft.com/en-us/library/4edbef7e(v=vs.110).aspx
                    case '(':
                    case ')':
                    case '{':
                    case '}':
                    case '[':
                    case ']':
                    case '|':
                    case '^':
                    case '$':
                    case '.':
                    case '+':
                    case '>':
                    case '<':
                    case '\\':
                        s.Append('\\').Append(c);
                        break;

                    default:
                        s.Append(c);
                        break;
                }
                ;
            }
        }

        /// <summary>
        /// The first pattern that matches decides: true for a plain pattern, false for a negated
        /// one, and false when none matches. For ["!*.tmp", "*"], "a.tmp" is rejected and "a.txt"
        /// accepted.
        /// </summary>
        public static bool IsMatch(SimpleWildcard[] wildcards, string text)
        {
            foreach (var wc in wildcards)
            {
                bool r = wc._wildcard.IsMatch(text);
                if (r)
                    return r ^ wc._not;
            }
            return false;
        }
    }
}
