/*
 * How a recipient is shown: its display name, or its address when it has none, and the initials
 * for its badge (first letters of the first and last words of that name, upper case; one letter
 * for a single word).
 */
using System;
using System.Linq;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.UI.Extensions
{
    public static class MailRecipientExtensions
    {
        public static string ToDisplayName(this MailRecipient recipient)
        {
            return string.IsNullOrWhiteSpace(recipient.DisplayName) ? recipient.Address : recipient.DisplayName;
        }

        public static string ToInitials(this MailRecipient recipient)
        {
            var name = recipient.ToDisplayName() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(recipient.DisplayName))
            {
                name = name.Split('@')[0];
            }

            var words = name.Split(new[] { ' ', '.', '_', '-', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(word => char.IsLetterOrDigit(word[0]))
                .ToArray();
            if (words.Length == 0)
            {
                return string.Empty;
            }

            var initials = words.Length == 1 ? words[0].Substring(0, 1) : $"{words[0][0]}{words[words.Length - 1][0]}";
            return initials.ToUpperInvariant();
        }
    }
}
