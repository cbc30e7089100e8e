/*
 * Serves attachment bytes from the folder cache. On a cache miss it downloads them from Exchange
 * and writes them back to the cache, so the next request for the same id is served locally.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Exchange.WebServices.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Ews.Exchange
{
    internal class EwsAttachmentResolver : CachedAttachmentResolver
    {
        private readonly IExchangeOperations _exchangeOperations;

        public EwsAttachmentResolver(IExchangeOperations exchangeOperations, IFolderCache cache) : base(cache)
        {
            _exchangeOperations = exchangeOperations;
        }

        public override async Task<byte[]> GetContentAsync(string messageId, string attachmentId)
        {
            var attachment = await base.GetContentAsync(messageId, attachmentId);

            if (attachment == null)
            {
                // The requested id may match either the attachment's Id or its ContentId. Only a
                // FileAttachment carries byte content, so an item attachment or no match at all
                // ends in NotFoundException.
                var result = (await _exchangeOperations.GetItem(messageId)).Attachments
                    .FirstOrDefault(x => x.Id == attachmentId || x.ContentId == attachmentId);

                if (!(result is FileAttachment file))
                {
                    throw new NotFoundException("Attachment not found");
                }

                await file.Load();

                attachment = file.Content;

                // The bytes are cached under the requested id, which may be a ContentId, so a
                // repeat call with that same id is a cache hit.
                _cache.WriteAttachmentData(attachmentId, attachment);
            }

            return attachment;
        }
    }
}
