/*
 * Describes an attachment of a cached message whose bytes are fetched on demand through a resolver
 * that the owning message assigns later.
 */
using Obrabex.Mobile.Common.Contracts;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class CachedMailAttachment : IMailAttachment
    {
        private readonly string _messageId;

        public CachedMailAttachment(string messageId, string id, string filename, long? size, bool inline)
        {
            Id = id;
            Filename = filename;
            Inline = inline;
            Size = size;
            _messageId = messageId;
        }

        public string Id { get; }

        public string Filename { get; }

        public long? Size { get; }

        public bool Inline { get; }

        public ICacheMailMessageAttachmentResolver Resolver { get; set; }

        public byte[] GetContent()
        {
            // Blocks the calling thread until the async path completes.
            return GetContentAsync().GetAwaiter().GetResult();
        }

        public Task<byte[]> GetContentAsync()
        {
            // With no resolver assigned, this returns a completed task whose content is null
            // instead of failing.
            return Resolver?.GetContentAsync(_messageId, Id) ?? Task.FromResult<byte[]>(null);
        }
    }
}
