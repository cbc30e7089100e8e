/*
 * Decides whether Obrabex IDs fall under a wildcard pattern, either through an instance wrapping
 * one pattern or through static helpers. IsValid checks a pattern's syntax with one shared regex
 * and a length limit. IsMatch handles the special anonymous and authenticated patterns first, then
 * pattern-against-pattern cases through IsMoreGeneralWildcard, and otherwise uses a regex built
 * from the wildcard.
 */
using System;
using System.Text.RegularExpressions;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    /// <summary>
    /// A wildcard for Obrabex ID based access entities.
    /// </summary>
    public class ObrabexIdWildcard
    {
        /// <summary>
        /// Stays null with the parameterless constructor; then IsMatch accepts every ID, IsValid
        /// returns false and ToString returns null.
        /// </summary>
        private readonly string _wildcard;
        public const string AnonymousWildcard = "anonymous@user";
        public const string AuthenticatedWildcard = "authenticated@user";

        private static readonly Regex s_regex = new Regex(@"^(\*@\*|authenticated@user|anonymous@user|([\w'`_%&={}+#-]+(\.[\w'`_%&={}+#-]+)*|\*)@(\*\.)*([a-zA-Z0-9-]+\.)+[a-zA-Z0-9-]{2,})$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public ObrabexIdWildcard()
        {
        }

        public ObrabexIdWildcard(string wildcard)
        {
            _wildcard = wildcard;
        }

        public bool IsMatch(string obrabexId)
        {
            return IsMatch(obrabexId, _wildcard);
        }

        public bool IsValid()
        {
            return IsValid(_wildcard);
        }

        public static bool IsAnonymousWildcard(string wildcard)
        {
            // "*@*" is compared case-sensitively, unlike the named anonymous pattern.
            return (!string.IsNullOrEmpty(wildcard) &&
                    ((wildcard.Equals(AnonymousWildcard, StringComparison.OrdinalIgnoreCase))
                     || wildcard == "*@*"));
        }

        public static bool IsAuthenticatedWildcard(string wildcard)
        {
            return (!string.IsNullOrEmpty(wildcard) &&
                (wildcard.Equals(AuthenticatedWildcard, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool IsValid(string wildcard)
        {
            if (string.IsNullOrEmpty(wildcard))
            {
                return false;
            }
            // The regex runs first; patterns longer than 100 characters are still rejected.
            return s_regex.IsMatch(wildcard) &&
                   wildcard.Length <= 100;
        }

        /// <summary>
        /// Returns True if id matches the wildcard
        /// </summary>
        public static bool IsMatch(string test, string wildcard)
        {
            // A null wildcard matches everything, even a null test.
            if (wildcard == null) return true;
            if (test == null) return false;
            // An anonymous test matches only an anonymous wildcard, so "anonymous@user" against
            // "authenticated@user" gives false, because this check runs before the authenticated
            // one.
            if (IsAnonymousWildcard(test)) return IsAnonymousWildcard(wildcard);
            // Any test containing "@" satisfies the authenticated wildcard.
            if (IsAuthenticatedWildcard(wildcard) && test.Contains("@")) return true;
            // A test that is itself a pattern matches only an equal pattern or one that covers it.
            if (test.Contains("*")) return wildcard.Equals(test, StringComparison.OrdinalIgnoreCase) || IsMoreGeneralWildcard(wildcard, test);
            return Regex.IsMatch(test, 
                Search.StringWildcardMatchClause.WildcardToRegex(wildcard), 
                RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
        }

        public override string ToString()
        {
            return _wildcard;
        }

        public override int GetHashCode()
        {
            return _wildcard == null ? 0 : _wildcard.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ObrabexIdWildcard other)) return false;
            return _wildcard == other._wildcard;
        }

        // domain1 is a more general wilrdcard than domain2 if all the constituent domains (after splitting on "." at the end
        // of any constituent match up
        public static bool IsMoreGeneralWildcard(string general, string test)
        {
            // With an empty general, the result is true only when test is empty too.
            if (string.IsNullOrEmpty(general)) return string.IsNullOrEmpty(general) == string.IsNullOrEmpty(test);

            if (general.Equals(test, StringComparison.OrdinalIgnoreCase)) return true;
            // "*@*" covers any test, checked before validity.
            if (general.Equals("*@*", StringComparison.Ordinal)) return true;

            // We can only determine "more general" for *@something - there's not much point in doing it otherwise
            if (!general.StartsWith("*@", StringComparison.Ordinal)) return false;

            // Do not use with non-*@domain email id entries.
            if (!IsValid(test) || !IsValid(general)) return false;

            var generalSegments = general.Substring(2).Split(new [] { '.' });
            int atIndex = test.IndexOf('@');
            if (atIndex == -1) return false;

            var testSegments = test.Substring(atIndex + 1).Split(new[] { '.' });
            if (generalSegments.Length != testSegments.Length) return false;

            // Compare the tight-most constituents - if any don't match then we don't have a "more general domain"
            for (int i = 0; i < generalSegments.Length; i++)
            {
                // Segments are compared by position; a "*" segment accepts any one label.
                if (!generalSegments[i].Equals(testSegments[i], StringComparison.OrdinalIgnoreCase) && generalSegments[i] != "*") return false;
            }
            return true;
        }

    }
}
