/*
 * Result of choosing where to move messages: the folder and the message ids;
 * MessagesNavigationResult counts these ids, so exactly one gives a single move and any other
 * count gives several.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class MoveMessageNavigationResult
    {
        public MoveMessageNavigationResult(IMailboxFolder folder, IEnumerable<string> messageIds)
        {
            Folder = folder;
            MessageIds = messageIds;
        }

        /// <summary>
        /// The folder to move the messages to.
        /// </summary>
        public IMailboxFolder Folder { get; }

        public IEnumerable<string> MessageIds { get; }
    }
}
