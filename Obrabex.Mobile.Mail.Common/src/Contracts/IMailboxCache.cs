/*
 * Declares the cache for one mailbox's folder tree: saving top-level folders, adding, removing and
 * updating folders, tracking unread counts and expanded state, handing out per-folder message
 * caches and the outbox, purging by expiry and a per-folder initialized flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IMailboxCache
    {
        Task Save(IEnumerable<IMailboxFolder> topLevelFolders);
        Task AddFolder(IMailboxFolder folder, bool isTopLevel = false);
        /// <summary>
        /// RemoveFolder needs a CachedMailboxFolder, while AddFolder accepts any IMailboxFolder.
        /// </summary>
        Task RemoveFolder(CachedMailboxFolder folder);
        Task<IEnumerable<CachedMailboxFolder>> GetAllFolders();
        CachedMailboxFolder GetFolder(string folderId);
        CachedMailboxFolder GetFolderWithSubFolders(string folderId);
        void UpdateUnreadCount(string folderId, int unreadCount);
        void SetExpanded(string folderId, bool expanded);
        void UpdateFolder(CachedMailboxFolder folder);
        IFolderCache GetFolderCache(string folderId);
        IOutbox GetOutbox();
        void PurgeCache(System.TimeSpan expiry);
        bool IsFolderInitialized(string folderId);
        void SetFolderInitialized(string folderId);
    }
}
