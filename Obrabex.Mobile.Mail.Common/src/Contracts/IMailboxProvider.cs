/*
 * Hands out the active mailbox, or the mailbox of a given type.
 */
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IMailboxProvider
    {
        IMailbox GetActiveMailbox();
        IMailbox GetMailbox(MailboxType mailboxType);
    }
}
