/*
 * Immutable payload of MailItemEvent: a message id and whether that message was marked read or
 * unread.
 */
namespace Obrabex.Mobile.Mail.Common.Messaging
{
    public class MailItemEventPayload
    {
        public MailItemEventPayload(string messageId, MailItemEventType type)
        {
            MessageId = messageId;
            Type = type;
        }

        public string MessageId { get; }

        public MailItemEventType Type { get; }
    }
}
