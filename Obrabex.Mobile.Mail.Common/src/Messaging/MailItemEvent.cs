using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// A message was marked as read or unread.
    /// </summary>
    public class MailItemEvent : PubSubEvent<MailItemEventPayload>
    {
    }
}
