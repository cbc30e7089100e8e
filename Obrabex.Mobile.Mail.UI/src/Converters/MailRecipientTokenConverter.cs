using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.UI.Controls;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// Lets a token entry keep a list of recipients: a recipient (or a suggestion) is shown as a
    /// token with its display name, and a typed token becomes a recipient.
    /// </summary>
    public class MailRecipientTokenConverter : ITokenConverter
    {
        public Token ConvertTo(object value)
        {
            switch (value)
            {
                case Token token:
                    return token;
                case MailRecipient recipient:
                    return new Token(recipient.Address, recipient.DisplayName, recipient.IsGroup);
                default:
                    return new Token(value?.ToString(), false);
            }
        }

        public object ConvertBack(Token token)
        {
            return new MailRecipient(token.Address, token.Display, token.IsGroup, null);
        }
    }
}
