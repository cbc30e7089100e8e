/*
 * Navigation data for the message reader; IsExternal marks a message from outside the mailbox,
 * where Folder can be null, and MarkAsRead is set after construction.
 */
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Read a message of a mailbox folder.
    /// </summary>
    public class EmailContentNavigationInfo
    {
        public EmailContentNavigationInfo(IMailboxFolder folder, string messageId, bool isExternal)
        {
            Folder = folder;
            MessageId = messageId;
            IsExternal = isExternal;
        }

        public IMailboxFolder Folder { get; }

        public string MessageId { get; }

        public bool IsExternal { get; }

        public bool MarkAsRead { get; set; }
    }
}
