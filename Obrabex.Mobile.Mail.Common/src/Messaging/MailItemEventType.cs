/*
 * The two read states carried by MailItemEventPayload.
 */
namespace Obrabex.Mobile.Mail.Common.Messaging
{
    public enum MailItemEventType
    {
        Read,
        Unread
    }
}
