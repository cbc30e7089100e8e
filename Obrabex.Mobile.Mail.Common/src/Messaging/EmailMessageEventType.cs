/*
 * Payload values of EmailMessageEvent: the message was sent or stored as a draft.
 */
namespace Obrabex.Mobile.Mail.Common.Messaging
{
    public enum EmailMessageEventType
    {
        Sent,
        SavedToDrafts
    }
}
