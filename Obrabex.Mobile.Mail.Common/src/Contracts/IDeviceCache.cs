/*
 * Declares device-level caching: a mailbox cache looked up by mailbox id, size queries for key and
 * mailbox caches, deletion with an outbox choice, and user thumbnails stored as bytes by id.
 */
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IDeviceCache
    {
        IMailboxCache GetMailboxCache(string mailboxId);
        long GetKeyCacheSize();
        long GetMailboxCacheSize();
        void DeleteCache(bool deleteOutbox);
        Task SetUserThumbnail(string Id, byte[] data);
        Task<byte[]> GetUserThumbnail(string Id);
    }
}
