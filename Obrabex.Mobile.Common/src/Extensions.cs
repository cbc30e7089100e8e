/*
 * Static extension helpers that turn raw strings, device settings and collections into values the
 * mail client can use. The mode readers parse a device setting case-insensitively into an enum and
 * fall back to a fixed value when parsing fails. The classification lookups try an exact match
 * first, then the collection's default entry. The username helpers both rely on the shared
 * NonDomainFormatPrefix marker: one detects it and the other strips it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common
{
    public static class Extensions
    {
        /// <summary>
        /// Marker that flags a username as non-domain; it counts wherever it appears in the string,
        /// not only at the start.
        /// </summary>
        const string NonDomainFormatPrefix = "#";

        public static string ToSafeFileName(this string fileName)
        {
            var builder = new StringBuilder();
            // A null name yields an empty result, and every character other than a Unicode letter
            // or digit becomes '_', so "a.b c" becomes "a_b_c".
            foreach (var c in fileName ?? string.Empty)
            {
                if (Char.IsLetterOrDigit(c))
                {
                    builder.Append(c);
                }
                else
                {
                    builder.Append('_');
                }
            }

            return builder.ToString();
        }

        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> source) =>
            source ?? Enumerable.Empty<T>();

        public static IEnumerable<MailRecipient> GetAllRecipients(this IMailMessage message) =>
            message.To.EmptyIfNull().Concat(message.Cc.EmptyIfNull()).Concat(message.Bcc.EmptyIfNull());

        public static string CropEnd(this string self, int length)
        {
            // Keeps the last length characters, so "abcdef" with 3 gives start 3 and "def". A
            // length longer than the string returns the whole string, and a null self throws.
            var startPos = Math.Max(0, self.Length - length);
            return self.Substring(startPos, Math.Min(length, self.Length - startPos));
        }

        /// <summary>
        /// Return ApplicationMode with the value of deviceSettings.ApplicationMode.
        /// Fall back on ApplicationMode.Default if ApplicationMode is null.
        /// </summary>
        public static ApplicationMode GetAppMode(this IDeviceSettings deviceSettings)
            => Enum.TryParse(deviceSettings.GetValueAsString("SDX_APPLICATION_MODE"), true, out ApplicationMode appMode) ? appMode : ApplicationMode.Default;

        /// <summary>
        /// Enum.TryParse also accepts numeric strings, and a missing or unknown value yields
        /// MailboxType.None.
        /// </summary>
        public static MailboxType GetMailboxType(this IDeviceSettings deviceSettings)
            => Enum.TryParse(deviceSettings.GetValueAsString("SDX_MAILBOX_TYPE"), true, out MailboxType mode) ? mode : MailboxType.None;

        public static MailboxMode GetMailboxMode(this IDeviceSettings deviceSettings)
            => Enum.TryParse(deviceSettings.GetValueAsString("SDX_MAILBOX_MODE"), true, out MailboxMode mode) ? mode : MailboxMode.Full;

        public static BioAuthState GetBioAuthEnabled(this IDeviceSettings deviceSettings)
            => Enum.TryParse(deviceSettings.GetValueAsString("SDX_BIO_AUTH_ENABLED"), true, out BioAuthState bioAuthState) ? bioAuthState : BioAuthState.Unknown;

        /// <summary>
        /// Determines whether the specified aggregate exception contains a <typeparamref name="T"/>.
        /// </summary>
        public static bool Contains<T>(this AggregateException self)
        {
            // Only the direct InnerExceptions are checked. An exception of type T nested inside
            // another AggregateException is not found.
            foreach (var e in self.InnerExceptions)
            {
                if (e is T)
                {
                    return true;
                }
            }
            return false;
        }

        public static string PatchUrl(this string url)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return $"https://{url}/EWS/Exchange.asmx";
            }
            return url;

        }

        public static void DeleteAllCredentials(this ICredentialStore credentialStore)
        {
            // Clears all three credential kinds one after another, so none of them remains stored.
            credentialStore.DeleteCredentials(CredentialType.ESI);
            credentialStore.DeleteCredentials(CredentialType.Exchange);
            credentialStore.DeleteCredentials(CredentialType.Bio);
        }

        public static string ToFileSize(this long value) => ToFileSize(value, 0);
        public static string ToFileSize(this long value, int digits)
        {
            string[] units = { "bytes", "KB", "MB", "GB" };

            // The loop starts at bytes, so values up to 1024 are shown in bytes. For 1500 the check 1500 <=
            // 1024^2 picks KB, and 1.46 rounded to 0 digits gives "1KB". Values above 1024^4 fall
            // through to "-".
            for (var i = 0; i < units.Length; i++)
            {
                if (value <= Math.Pow(1024, i + 1))
                {
                    var result = value / Math.Pow(1024, i);
                    return $"{Math.Round(result, digits)}{units[i]}";
                }
            }

            return "-"; // No known unit found
        }

        public static bool IsValidUpn(this string upn)
        {
            if (string.IsNullOrWhiteSpace(upn))
                return false;
            // Anchored with \A and \Z, so the whole string must be a dot-separated local part,
            // '@', and at least two domain labels. Letter case is ignored.
            return Regex.IsMatch(upn, "\\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\\Z", RegexOptions.IgnoreCase);
        }

        public static Classification GetClassificationByNameOrDefault(this IEnumerable<Classification> self, string classificationName)
        {
            // A case-insensitive name match wins. Otherwise the first entry marked IsDefault is
            // returned, or null if there is none. The sequence may be enumerated twice.
            var classification = self.FirstOrDefault(c => string.Equals(classificationName, c.Name, StringComparison.OrdinalIgnoreCase));
            return classification ?? self.FirstOrDefault(x => x.IsDefault);
        }

        public static Classification GetClassificationByIdOrDefault(this IEnumerable<Classification> self, string classificationId)
        {
            var classification = self.FirstOrDefault(c => string.Equals(classificationId, c.Id, StringComparison.OrdinalIgnoreCase));
            return classification ?? self.FirstOrDefault(x => x.IsDefault);
        }

        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> func)
        {
            // Zero-based position of the first item that matches, or -1 when nothing matches.
            var index = 0;
            foreach (var item in source)
            {
                if (func(item))
                {
                    return index;
                }
                index++;
            }

            return -1;
        }

        /// <summary>
        /// Only null or "" maps to null, so whitespace-only strings are returned unchanged.
        /// </summary>
        public static string NullIfEmpty(this string emptyString) =>
            string.IsNullOrEmpty(emptyString) ? null : emptyString;

        /// <summary>
        /// A null username throws here rather than returning false.
        /// </summary>
        public static bool IsNonDomainUsername(this string username) => username.IndexOf(NonDomainFormatPrefix, StringComparison.OrdinalIgnoreCase) > -1;

        /// <summary>
        /// Removes every '#' from a username to leave just the username for Exchange.
        /// </summary>
        public static string FormatExchangeUsername(this string username) =>
            username.Replace(NonDomainFormatPrefix, string.Empty);
    }
}
