/*
 * Handles policy notes that may carry a question the user must answer. It checks an answer against
 * the note's pattern, normalises the answer and turns it into an acceptance string that embeds a
 * salted SHA-256 of the note id and answer. Policy ids may hold a suffix after '?', which the id
 * helpers strip or detect.
 */
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.Extensions
{
    public static class PolicyNoteExtensions
    {
        /// <summary>
        /// Cuts at the first '?', so "p1?abc" gives "p1"; an id without '?' comes back unchanged.
        /// </summary>
        public static string RemoveCookieFromId(string policyId)
        {
            if (policyId == null)
                return null;
            var pos = policyId.IndexOf('?');
            if (pos != -1)
                return policyId.Substring(0, pos);
            return policyId;
        }

        public static bool IsAnswerAcceptable(this PolicyNote @this, string userInput)
        {
            try
            {
                // A missing note, or one without a question, accepts any input.
                if (@this?.Question == null)
                    return true;
                return string.IsNullOrEmpty(@this.ValidationPattern) || System.Text.RegularExpressions.Regex.IsMatch(userInput, @this.ValidationPattern);
            }
            catch (ArgumentException)
            {
                // An invalid pattern, or a null input with a non-empty pattern, throws an
                // ArgumentException subtype and so also counts as acceptable.
                return true;
            }
        }


        /// <summary>
        /// Without a question the result is the bare Id. With one it is "Id:salt|hash": the base64
        /// of a fresh 12-byte random salt (16 characters) and of SHA-256 over the UTF-8 Id, the
        /// salt and the UTF-8 normalised answer. Two calls with the same answer therefore give
        /// different strings.
        /// </summary>
        public static string GetAcceptString(this PolicyNote @this, string userInput)
        {
            if (@this == null)
                return null;
            else if (@this.Question == null)
                return @this.Id;

            var normalized = normalize(@this, userInput);
            using (var sha = Obrabex.Common.Crypto.CryptoFactory.CreateSHA256())
            {
                var salt = new byte[12];
                Obrabex.Common.Crypto.CryptoFactory.Random.GetBytes(salt);

                var id = System.Text.Encoding.UTF8.GetBytes(@this.Id);
                sha.TransformBlock(id, 0, id.Length, id, 0);
                sha.TransformBlock(salt, 0, salt.Length, salt, 0);

                var norm = System.Text.Encoding.UTF8.GetBytes(normalized);
                sha.TransformFinalBlock(norm, 0, norm.Length);

                return @this.Id + ":" + System.Convert.ToBase64String(salt) + "|" + System.Convert.ToBase64String(sha.Hash);
            }
        }

        public static bool IsQuestionId(string policyId)
        {
            return (policyId != null) && (policyId.IndexOf('?') != -1);
        }

        public static string GetIdWithoutCookie(this PolicyNote @this)
        {
            return (@this == null) ? null : RemoveCookieFromId(@this.Id);
        }

        static string normalize(this PolicyNote @this, string userInput)
        {
            return NormalizeAnswer(userInput ?? string.Empty, @this.Normalizations);
        }

        /// <summary>
        /// Steps run in this order: uppercase, drop non-word characters, drop whitespace. \w keeps
        /// letters, digits and underscores, so IgnoreCase plus IgnoreNonAlpha turns "New York-1"
        /// into "NEWYORK1".
        /// </summary>
        public static string NormalizeAnswer(this string input, AnswerNormalizations normalization)
        {
            if (input == null)
                return input;
            if ((normalization & AnswerNormalizations.IgnoreCase) == AnswerNormalizations.IgnoreCase)
                input = input.ToUpperInvariant();
            if ((normalization & AnswerNormalizations.IgnoreNonAlpha) == AnswerNormalizations.IgnoreNonAlpha)
                input = System.Text.RegularExpressions.Regex.Replace(input, @"[^\w]", "", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if ((normalization & AnswerNormalizations.IgnoreWhitespace) == AnswerNormalizations.IgnoreWhitespace)
                input = System.Text.RegularExpressions.Regex.Replace(input, @"\s", "", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            return input;
        }
    }
}
