/*
 * Turns a bound message row, recipient list or single recipient into the name text that a row
 * shows. Any other value, null included, gives an empty string. Each name comes from
 * ToDisplayName, so a recipient with no display name shows its address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.UI.Extensions;
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// Who a list row names: for a message in drafts, the outbox or sent mail its recipients, else
    /// its sender; a list of recipients is joined with commas.
    /// </summary>
    public class SenderOrRecipientList : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                case MessageListItemViewModel item:
                    var showRecipients = item.MessageType == MessageType.Draft || item.MessageType == MessageType.Outbox || item.MessageType == MessageType.Sent;
                    // Draft, outbox and sent messages show their To list joined together, and
                    // other messages show the sender. A null sender gives an empty string.
                    // Example: To holds recipients named A and B, giving "A, B".
                    return showRecipients ? Join(item.To) : item.Sender?.ToDisplayName() ?? string.Empty;
                case IEnumerable<MailRecipient> recipients:
                    return Join(recipients);
                case MailRecipient recipient:
                    return recipient.ToDisplayName();
                default:
                    return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string Join(IEnumerable<MailRecipient> recipients)
        {
            // A null list gives an empty string, and an empty list joins to an empty string. Each
            // element must be non-null, because ToDisplayName reads its fields.
            return recipients == null ? string.Empty : string.Join(", ", recipients.Select(r => r.ToDisplayName()));
        }
    }
}
