/*
 * An attachment read back from the outbox, whose bytes live in a file at DataPath.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using System.IO;

namespace Obrabex.Mobile.Mail.Storage
{
    internal class CachedAttachment : IMailAttachment
    {
        public string Id { get; set; }
        public string Filename { get; set; }
        public long? Size { get; set; }
        public bool Inline { get; set; }

        public string DataPath { get; set; }

        /// <summary>
        /// Reads the whole file on each call, and the async form does the same work synchronously.
        /// </summary>
        public byte[] GetContent() => File.ReadAllBytes(DataPath);
        public Task<byte[]> GetContentAsync() => Task.FromResult(GetContent());
    }
}
