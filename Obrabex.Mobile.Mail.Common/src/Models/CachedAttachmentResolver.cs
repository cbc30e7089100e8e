/*
 * Serves attachment bytes from the folder cache to cached attachments that ask for their content.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class CachedAttachmentResolver : ICacheMailMessageAttachmentResolver
    {
        protected readonly IFolderCache _cache;

        public CachedAttachmentResolver(IFolderCache cache)
        {
            _cache = cache;
        }

        /// <summary>
        /// The lookup uses the attachment id alone and ignores messageId. The cache read runs
        /// synchronously and its result is wrapped in a completed task; subclasses may override
        /// this.
        /// </summary>
        public virtual Task<byte[]> GetContentAsync(string messageId, string attachmentId)
        {
            return Task.FromResult(_cache.GetAttachmentData(attachmentId));
        }
    }
}
