/*
 * Presents a package behind a URL as an attachment; its bytes are fetched through the encryption
 * service resolved from the Prism container, then kept in memory.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Prism.Ioc;

namespace Obrabex.Mobile.Mail.Common.Models
{
    /// <summary>
    /// A secure package that a reader link points at; its content is downloaded on first use.
    /// </summary>
    public class ReaderContainerAttachment : IMailAttachment
    {
        private readonly string _url;
        private byte[] _content;

        public ReaderContainerAttachment(string url, IDeviceStorage storage)
        {
            _url = url;
            Id = url;
            Filename = Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath) + ".switch";
        }

        public string Id { get; }

        public string Filename { get; }

        /// <summary>
        /// Null until the content has been fetched, so the size is unknown before the first
        /// GetContent call.
        /// </summary>
        public long? Size => _content?.Length;

        public bool Inline => false;

        public byte[] GetContent()
        {
            // Blocks the calling thread until the download finishes.
            return GetContentAsync().GetAwaiter().GetResult();
        }

        public async Task<byte[]> GetContentAsync()
        {
            // A failed download leaves _content null, so the next call tries again; after a
            // success every call returns the same array.
            if (_content == null)
            {
                var encryptionService = ContainerLocator.Container.Resolve<IMailEncryptionService>();
                using (var stream = await encryptionService.DownloadPackage(_url))
                using (var ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    _content = ms.ToArray();
                }
            }

            return _content;
        }
    }
}
