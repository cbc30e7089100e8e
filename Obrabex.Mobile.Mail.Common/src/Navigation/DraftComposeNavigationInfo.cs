/*
 * Compose data for a draft, with no hint and no extra attachments; the draft itself is loaded from
 * its folder only when GetSource is called.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Edit a draft held in a mailbox folder.
    /// </summary>
    public class DraftComposeNavigationInfo : IComposeNavigationInfo
    {
        public DraftComposeNavigationInfo(IMailbox mailbox, IMailboxFolder folder, string messageId)
        {
            Mailbox = mailbox;
            Folder = folder;
            MessageId = messageId;
        }

        public IMailbox Mailbox { get; }

        public IMailboxFolder Folder { get; }

        public string MessageId { get; }

        public ComposeType Type => ComposeType.Draft;

        public object Hint => null;

        public IEnumerable<IMailAttachment> Attachments => null;

        /// <summary>
        /// Each call asks the folder again; Folder must not be null, or this throws
        /// NullReferenceException.
        /// </summary>
        public Task<IMailMessage> GetSource() => Folder.GetMessageContent(MessageId);
    }
}
