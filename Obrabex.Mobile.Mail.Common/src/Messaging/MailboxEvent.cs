using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// A message added to or removed from a mailbox store such as the outbox.
    /// </summary>
    public class MailboxEvent
    {
        public MailboxEvent(IMailMessage message, FolderChangeEventType type = FolderChangeEventType.Added)
        {
            Message = message;
            Type = type;
        }

        public IMailMessage Message { get; }

        public FolderChangeEventType Type { get; }
    }
}
