using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// A composed message was sent or saved to drafts.
    /// </summary>
    public class EmailMessageEvent : PubSubEvent<EmailMessageEventType>
    {
    }
}
