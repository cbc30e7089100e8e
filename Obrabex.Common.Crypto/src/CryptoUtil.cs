using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Obrabex.Common.Crypto
{
    public static class CryptoUtil
    {
        /// <summary>
        /// Compares in time independent of where the arrays differ.
        /// </summary>
        public static bool AreEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;
            return CryptographicOperations.FixedTimeEquals(a, b);
        }

        public static bool StartsWith(byte[] data, byte[] prefix)
        {
            return data.Length >= prefix.Length && data.AsSpan(0, prefix.Length).SequenceEqual(prefix);
        }

        /// <summary>
        /// Hands the raw bytes of an unprotected copy to func and wipes them afterwards.
        /// </summary>
        public static T WithSecret<T>(Secret secret, Func<byte[], T> func)
        {
            using (Secret copy = secret.Copy().Unprotect())
            {
                byte[] data = copy.ToArray();
                try
                {
                    return func(data);
                }
                finally
                {
                    Secret.Zeroize(data);
                }
            }
        }

        /// <summary>
        /// Strips accents and replaces other non-ASCII characters by '?', keeping at most
        /// maxLength characters; null gives an empty string.
        /// </summary>
        public static string Asciify(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var sb = new StringBuilder(Math.Min(text.Length, maxLength));
            foreach (char c in text.Normalize(NormalizationForm.FormD))
            {
                if (sb.Length >= maxLength)
                    break;
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                sb.Append(c < 128 ? c : '?');
            }
            return sb.ToString();
        }

        public static byte[] FromHex(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
