/*
 * Navigation data for moving messages: the id of the folder they are in now, their mailbox, and
 * their ids.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class MoveMessageNavigationInfo
    {
        public MoveMessageNavigationInfo(string currentFolderId, IMailbox mailbox, IEnumerable<string> messageIds)
        {
            CurrentFolderId = currentFolderId;
            Mailbox = mailbox;
            MessageIds = messageIds;
        }

        public string CurrentFolderId { get; }

        public IMailbox Mailbox { get; }

        public IEnumerable<string> MessageIds { get; }
    }
}
