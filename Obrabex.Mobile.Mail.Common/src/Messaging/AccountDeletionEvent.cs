using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// Account deletion was requested (true) or cancelled (false).
    /// </summary>
    public class AccountDeletionEvent : PubSubEvent<bool>
    {
    }
}
