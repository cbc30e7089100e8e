/*
 * Tests BaseDeviceStorage through FolderStorage, which maps keys to folders under a temp root.
 * They write a file, read its info, read it back through a StorageAttachment and delete it, and
 * they empty the root with ClearStorage.
 */
using System;
using System.IO;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Services;
using Xunit;

namespace Obrabex.Mobile.Common.Tests
{
    public class BaseDeviceStorageTests : IDisposable
    {
        /// <summary>A device that keeps each storage type in its own folder below one root.</summary>
        class FolderStorage : BaseDeviceStorage
        {
            readonly string _root;

            /// <summary>
            /// The base constructor is given null, and all paths come from GetStorageLocation.
            /// </summary>
            public FolderStorage(string root) : base(null) => _root = root;

            /// <summary>
            /// A null key maps to the root itself. Otherwise the storage type name becomes a
            /// subfolder, so Caches with "id1/thumb.jpg" lies under root/Caches.
            /// </summary>
            public override string GetStorageLocation(StorageKey key) =>
                key == null ? _root : Path.Combine(_root, key.Type.ToString());
        }

        readonly string _root = Path.Combine(Path.GetTempPath(), "obx-storage-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own root, which is
        /// deleted afterwards.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void FileWrittenUnderAKeyIsReadBackThroughAStorageAttachmentAndDeleted()
        {
            var storage = new FolderStorage(_root);
            var key = new StorageKey(StorageType.Caches, Path.Combine("id1", "thumb.jpg"));

            using (var stream = storage.Open(key, StorageOpenFlags.Write))
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);

            var info = storage.GetInfo(key);
            Assert.True(info.Exists);
            Assert.Equal(3, info.Length);
            Assert.NotNull(info.LastModified);

            // The attachment's Id is the key's text form, which StorageKey.Parse must turn back
            // into an equal key.
            var attachment = new StorageAttachment("thumb.jpg", 3, storage, key, false);
            Assert.Equal(new byte[] { 1, 2, 3 }, attachment.GetContent());
            Assert.Equal(key, StorageKey.Parse(attachment.Id));

            storage.Delete(key);
            Assert.False(storage.GetInfo(key).Exists);
            // Once deleted, opening for Read throws StorageFileNotFoundException instead of
            // returning an empty stream.
            Assert.Throws<StorageFileNotFoundException>(() => storage.Open(key, StorageOpenFlags.Read));
        }

        [Fact]
        public void ClearStorageEmptiesTheRoot()
        {
            var storage = new FolderStorage(_root);
            storage.Open(new StorageKey(StorageType.Data, "a"), StorageOpenFlags.Create).Dispose();
            storage.Open(new StorageKey(StorageType.Logs, "b"), StorageOpenFlags.Create).Dispose();

            storage.ClearStorage();

            // The root itself must still exist and be empty; Dispose then deletes it.
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }
    }
}
