using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.ViewModels;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The recipient that a bound value stands for: a recipient, a recipient row or the sender of an
    /// access request.
    /// </summary>
    internal static class RecipientOf
    {
        internal static MailRecipient Value(object value)
        {
            switch (value)
            {
                case MailRecipient recipient:
                    return recipient;
                case MailRecipientListItemViewModel item:
                    return item.ToCoreModel();
                case IAccessRequest request:
                    return new MailRecipient(request.EmailAddress, request.DisplayName);
                default:
                    return null;
            }
        }
    }
}
