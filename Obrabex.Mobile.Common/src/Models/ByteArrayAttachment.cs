/*
 * Mail attachment whose content is already in memory. Both content methods hand back the very
 * array given to the constructor, the async one as an already-finished task, so callers share that
 * array and can change it.
 */
using Obrabex.Mobile.Common.Contracts;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Common.Models
{
    public class ByteArrayAttachment : IMailAttachment
    {
        private byte[] _content;

        public ByteArrayAttachment(string contentId, string fileName, long? size, byte[] contents, bool isInline = false)
        {
            Id = contentId;
            Filename = fileName;
            Inline = isInline;
            Size = size;
            _content = contents;
        }

        public string Id { get; }
        public string Filename { get; }
        public long? Size { get; }

        public byte[] GetContent()
        {
            return _content;
        }

        public Task<byte[]> GetContentAsync()
        {
            return Task.FromResult(_content);
        }

        public bool Inline { get; }
    }
}
