/*
 * Declares a per-folder message cache keyed by message id, with a settable sync state string,
 * paging by offset and count, attachment bytes by file id, and text search with an optional body
 * search. Add returns a task while Update, Sync and Remove are synchronous; a CachedState is
 * supplied whenever messages are stored.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IFolderCache
    {
        bool Initialized { get; }
        string SyncState { get; set; }
        CachedMessage Get(string mailId);
        bool Contains(string id);
        void Remove(string id);
        Task Add(IMailMessage mail, CachedState loadedState);
        void Update(IEnumerable<IMailMessage> messages, CachedState loadedState);
        void Sync(IEnumerable<CacheSync> syncItems);
        bool HasRange(int startoffset, int count);
        int TotalRecords();
        IEnumerable<CachedMessage> GetRange(int startoffset, int count);
        byte[] GetAttachmentData(string fileId);
        void WriteAttachmentData(string fileId, byte[] data);
        FolderCacheSearchResult Search(string searchTerm, int offset, int count, bool includeBody = false);
    }
}
