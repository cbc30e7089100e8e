using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// A mailbox has been configured.
    /// </summary>
    public class MailboxConfiguredEvent : PubSubEvent
    {
    }
}
