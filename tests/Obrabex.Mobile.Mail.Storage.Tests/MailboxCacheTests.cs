/*
 * Tests the SQLite mailbox cache and the device cache that opens it. The folder tree is saved from
 * IMailboxFolder objects, and subtrees are then replaced through UpdateFolder with
 * CachedMailboxFolder values; per-folder initialized flags are kept. The outbox stores sent
 * messages with their attachments and registration key, and raises change events. After
 * DeviceCache.DeleteCache, a mailbox cache starts empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Xunit;

namespace Obrabex.Mobile.Mail.Storage.Tests
{
    public class MailboxCacheTests : TempFolderTest
    {
        /// <summary>
        /// Unread count 0 and type Inbox; HasSubFolders is true exactly when subfolders are given.
        /// </summary>
        static CachedMailboxFolder Cached(string id, string name, params CachedMailboxFolder[] subFolders)
            => new CachedMailboxFolder(id, name, subFolders, 0, MailboxFolderType.Inbox, subFolders.Any(), false);

        [Fact]
        public async Task FolderTreeIsSavedUpdatedAndReadBack()
        {
            var cache = new SQLiteMailboxCache(Folder, "user", new TestCrypto(), new TestLogger());
            await cache.Save(new[] { new TestFolder("inbox", "Inbox") { UnreadCount = 4 }, new TestFolder("archive", "Archive") });

            // Replaces the archive's subtree with 2024, holding Q1, and 2023.
            cache.UpdateFolder(Cached("archive", "Archive", Cached("y2024", "2024", Cached("q1", "Q1")), Cached("y2023", "2023")));
            cache.SetFolderInitialized("inbox");

            var tree = (await cache.GetAllFolders()).ToList();
            // The order of GetAllFolders is not fixed by the test, so ids are sorted descending
            // before comparing ("inbox" before "archive").
            Assert.Equal(new[] { "inbox", "archive" }, tree.Select(f => f.Id).OrderByDescending(id => id));
            Assert.Equal(4, tree.Single(f => f.Id == "inbox").UnreadCount);
            var archive = tree.Single(f => f.Id == "archive");
            // The subfolders come back in ascending order, not in the order given.
            Assert.Equal(new[] { "2023", "2024" }, archive.SubFolders.Select(f => f.DisplayName));
            // The last subfolder, 2024, keeps its own Q1, so nesting below the first level
            // survives.
            Assert.Equal("q1", Assert.Single(archive.SubFolders.Last().SubFolders).Id);
            Assert.True(cache.IsFolderInitialized("inbox"));
            Assert.False(cache.IsFolderInitialized("archive"));

            // This update lists only a renamed 2024, so 2023 is gone afterwards.
            cache.UpdateFolder(Cached("archive", "Archive", Cached("y2024", "2024 (old)")));

            archive = cache.GetFolderWithSubFolders("archive");
            Assert.Equal("2024 (old)", Assert.Single(archive.SubFolders).DisplayName);
        }

        [Fact]
        public async Task OutboxKeepsMessageWithItsKeyEncrypted()
        {
            // The crypto is kept so its Encrypt calls can be counted.
            var crypto = new TestCrypto();
            var outbox = new SQLiteMailboxCache(Folder, "user", crypto, new TestLogger()).GetOutbox();
            MailboxEvent changed = null;
            // The handler keeps only the latest event.
            outbox.ChangeHandler = e => changed = e;

            var key = Encoding.ASCII.GetBytes("package-key-0123456789");
            var content = new MailMessage { Id = "out1", Subject = "Quarterly report", MessageBody = MessageBody.CreateFromPlainText("See attached") };
            content.Attachments.Add(new ByteArrayAttachment("a-report-part", "report.txt", 3, new byte[] { 7, 8, 9 }));
            content.Attachments.Add(new ByteArrayAttachment("b-report-part", "notes.txt", 2, new byte[] { 5, 6 }));
            await outbox.Save(new SentMailMessage(content) { RegistrationInfo = new RegistrationInfo { Key = key, EncodedPackageInfo = new byte[] { 1 } } });

            Assert.Equal(2, crypto.Calls);
            Assert.Same(content, changed.Message);
            // Exactly one file named "content" is written; read as text, it holds no base64 copy
            // of the key.
            var onDisk = File.ReadAllText(Directory.GetFiles(Folder, "content", SearchOption.AllDirectories).Single());
            Assert.DoesNotContain(Convert.ToBase64String(key), onDisk);

            var saved = Assert.Single(outbox.GetAll());
            // The key is decrypted back to its original bytes.
            Assert.Equal(key, saved.RegistrationInfo.Key);
            Assert.Equal("Quarterly report", saved.Content.Subject);
            // ids that end alike keep their own files
            Assert.Equal(new[] { new byte[] { 7, 8, 9 }, new byte[] { 5, 6 } }, saved.Content.Attachments.Select(a => a.GetContent()));
            Assert.Equal("out1", outbox.Get("out1").Content.Id);

            outbox.Remove("out1");
            Assert.Empty(outbox.GetAll());
            // Removing from the outbox raises a PermanentlyDeleted event.
            Assert.Equal(FolderChangeEventType.PermanentlyDeleted, changed.Type);
        }

        private class FolderDeviceCache : Services.DeviceCache
        {
            /// <summary>
            /// A device cache over the test folder, with the thumbnail folder as its storage.
            /// </summary>
            public FolderDeviceCache(string folder) : base(new TestLogger(), new TestCrypto(), new ThumbnailFolder(folder), () => folder)
            {
            }
        }

        // the thumbnails' folder is all that DeleteCache asks of the storage
        private class ThumbnailFolder : IDeviceStorage
        {
            private readonly string _folder;

            public ThumbnailFolder(string folder) => _folder = folder;

            /// <summary>
            /// The thumbnails folder is returned for any key; every other member throws, so any
            /// other use of storage fails the test.
            /// </summary>
            public string GetStorageLocation(StorageKey key) => Path.Combine(_folder, "thumbnails");
            public Stream Open(StorageKey key, StorageOpenFlags flags) => throw new NotSupportedException();
            public StorageInfo GetInfo(StorageKey key) => throw new NotSupportedException();
            public void Delete(StorageKey key) => throw new NotSupportedException();
            public void ClearStorage() => throw new NotSupportedException();
            public void DeleteAllCookies() => throw new NotSupportedException();
            public string GetAppStoreReceipt() => throw new NotSupportedException();
        }

        [Fact]
        public async Task ClearedCacheStartsAnew()
        {
            // TempFolderTest only names the folder, so it is created here.
            Directory.CreateDirectory(Folder);
            var device = new FolderDeviceCache(Folder);
            // The same empty-string key is used each time, so every call reaches the same mailbox
            // cache.
            await device.GetMailboxCache(string.Empty).Save(new[] { new TestFolder("inbox", "Inbox") });

            device.DeleteCache(false);

            await device.GetMailboxCache(string.Empty).Save(new[] { new TestFolder("archive", "Archive") });
            // Only archive is listed, so the inbox saved before the delete did not survive.
            Assert.Equal("archive", Assert.Single(await device.GetMailboxCache(string.Empty).GetAllFolders()).Id);
        }
    }
}
