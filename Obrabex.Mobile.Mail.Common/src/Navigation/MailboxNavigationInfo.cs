using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Load the folders of a mailbox; null stands for the active mailbox.
    /// </summary>
    public class MailboxNavigationInfo
    {
        public MailboxNavigationInfo(IMailbox mailbox)
        {
            Mailbox = mailbox;
        }

        public IMailbox Mailbox { get; }
    }
}
