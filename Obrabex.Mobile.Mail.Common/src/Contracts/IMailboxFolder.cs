/*
 * Contract for a mail folder as the app sees it: identity, type, counts and display state, plus
 * async paging, search, lookup and sync, and adding, removing and moving messages by id.
 * Implementations may leave calls empty: OutboxFolder makes Sync and AddMessage no-ops and throws
 * on MoveMessage.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IMailboxFolder
    {
        string Id { get; }
        string DisplayName { get; }
        MailboxFolderType Type { get; }
        /// <summary>
        /// Settable so that code outside the folder, such as UpdateUnreadCount, can write a count
        /// read from the server.
        /// </summary>
        int UnreadCount { get; set; }
        int TotalCount { get; }
        bool HasSubFolders { get; set; }
        bool IsExpanded { get; set; }
        bool IsInitialized { get; }
        double DisplayOrder { get; }

        Task<IEnumerable<IMailboxFolder>> GetSubFolders(bool ignoreCache = false);
        Task<FolderMessageResult> GetMessages(int start, int count);
        Task<IMailMessage> GetMessageContent(string messageId, bool previewOnly = false);
        Task<FolderSearchResult> SearchMessages(string searchTerm, int offset, int count);
        Task Sync(bool notify = true);
        Task AddMessage(IMailMessage message);
        bool ContainsMessage(string messageId);
        Task RemoveMessage(string messageId);
        void UpdateMessage(IMailMessage message);
        Task MoveMessage(string messageId, IMailboxFolder destinationFolder);
    }
}
