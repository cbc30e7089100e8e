/*
 * An attachment whose content is a file in device storage. Its Id is the text form of the
 * file's StorageKey.
 */
using System.IO;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Common.Contracts
{
    /// <summary>
    /// Holds only the storage and the key; content is read afresh from storage on every request and
    /// is not cached.
    /// </summary>
    public class StorageAttachment : IMailAttachment
    {
        private readonly IDeviceStorage _storage;
        private readonly StorageKey _key;

        public StorageAttachment(string filename, long? size, IDeviceStorage storage, StorageKey key, bool inline)
        {
            Filename = filename;
            Size = size;
            Inline = inline;
            _storage = storage;
            _key = key;
        }

        /// <summary>
        /// The "Type/Name" form lets StorageKey.Parse rebuild the key from this Id.
        /// </summary>
        public string Id => _key.ToString();
        public string Filename { get; }
        public long? Size { get; }
        public bool Inline { get; }

        /// <summary>
        /// Reads the whole file into memory; both streams are disposed even if the copy throws.
        /// </summary>
        public byte[] GetContent()
        {
            using (var stream = _storage.Open(_key, StorageOpenFlags.Read))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        public Task<byte[]> GetContentAsync()
        {
            // Runs the blocking read on a thread-pool thread; the I/O itself is not asynchronous.
            return Task.Run(GetContent);
        }
    }
}
