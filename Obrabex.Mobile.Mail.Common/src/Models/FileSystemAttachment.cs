/*
 * Exposes a local file as a non-inline mail attachment whose name, size and bytes come from the
 * file system.
 */
using Obrabex.Mobile.Common.Contracts;
using System.IO;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class FileSystemAttachment : IMailAttachment
    {
        private FileInfo _fileInfo;

        public FileSystemAttachment(string id, string path)
        {
            Id = id;
            // FileInfo is created here, but the file is only touched when content or size is read.
            _fileInfo = new FileInfo(path);
        }

        /// <summary>
        /// The whole file is copied into memory, so memory use grows with file size.
        /// </summary>
        public byte[] GetContent()
        {
            using (var sourceStream = _fileInfo.OpenRead())
            using (var dest = new MemoryStream())
            {
                sourceStream.CopyTo(dest);
                return dest.ToArray();
            }
        }

        public async Task<byte[]> GetContentAsync()
        {
            using(var fs = _fileInfo.OpenRead())
            using(var ms = new MemoryStream())
            {
                await fs.CopyToAsync(ms);
                return ms.ToArray();
            }
        }

        public string Id { get; }
        public string Filename => _fileInfo.Name;
        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the file is absent.
        /// </summary>
        public long? Size => _fileInfo.Length;
        public bool Inline => false;
    }
}
