/*
 * Fixed attachment for tests. It never reports itself as inline, and both content calls return a
 * new ten-byte zero-filled array whatever id or size was given.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestAttachment : IMailAttachment
    {
        public TestAttachment(string id, string filename, long? size)
        {
            Id = id;
            Filename = filename;
            Size = size;
        }

        public bool IsInline => false;

        public string Id { get; }

        public string Filename { get; }

        public long? Size { get; }

        public bool Inline { get; }

        public byte[] GetContent() => new byte[10];

        public Task<byte[]> GetContentAsync() => Task.FromResult(new byte[10]);
    }
}
