/*
 * A fixed, local-only folder entry. It has a constant id and name, and no messages or sub-folders.
 * Every operation on it completes at once without effect, and message content comes back null. Its
 * unread count can be set, but its total count is always 0, and it always reports itself as
 * initialized.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Ews.Exchange
{
    public class SentPackagesFolder : IMailboxFolder
    {
        public string Id => "Sent Packages";
        public string DisplayName => "Sent Packages";

        /// <summary>
        /// With an ascending sort, 2.5 places this folder after any folder ordered 2 and before any
        /// ordered 3.
        /// </summary>
        public double DisplayOrder => 2.5;

        public bool HasSubFolders { get; set; }

        public bool IsExpanded { get; set; } = false;
        public MailboxFolderType Type => MailboxFolderType.SentProtectedMessages;
        /// <summary>
        /// Never assigned, so this is always null.
        /// </summary>
        public IMailbox Mailbox { get; }
        public int UnreadCount { get; set; }
        public int TotalCount => 0;
        public bool IsInitialized => true;

        public async Task<IEnumerable<IMailboxFolder>> GetSubFolders(bool force) => [];

        public async Task<FolderMessageResult> GetMessages(int start, int count) => new FolderMessageResult
        {
            Messages = await Task.FromResult(Enumerable.Empty<IMailMessage>())
        };

        public Task AddMessage(IMailMessage message) => Task.CompletedTask;

        public Task RemoveMessage(string messageId) => Task.CompletedTask;

        /// <summary>
        /// Always false, so no message is ever found in this folder.
        /// </summary>
        public bool ContainsMessage(string messageId) => false;

        public void UpdateMessage(IMailMessage message)
        {
        }

        public Task MoveMessage(string messageId, IMailboxFolder folder) => Task.CompletedTask;

        public Task Sync(bool notify = true) => Task.CompletedTask;

        /// <summary>
        /// Returns null for every id, whether or not previewOnly is set.
        /// </summary>
        public Task<IMailMessage> GetMessageContent(string messageId, bool previewOnly = false) => Task.FromResult<IMailMessage>(null);

        public Task<FolderSearchResult> SearchMessages(string searchTerm, int offset, int count) => Task.FromResult(new FolderSearchResult
        {
            Messages = [],
            HasMoreResults = false
        });
    }
}
