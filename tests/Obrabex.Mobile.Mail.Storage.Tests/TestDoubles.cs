/*
 * Shared helpers for the storage tests. TestCrypto encrypts with its own AES key and counts
 * Encrypt calls, and TestLogger discards everything. TestFolder is an IMailboxFolder whose
 * properties the cache reads and whose other methods throw. TempFolderTest gives each test class
 * instance a unique temp folder path and deletes the folder on dispose; xUnit builds a new
 * instance per test, so each test gets its own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Storage.Tests
{
    /// <summary>Device crypto that really encrypts (AES with a key of its own).</summary>
    internal class TestCrypto : IDeviceCrypto
    {
        /// <summary>
        /// Aes.Create gives each instance a random key, so a cache must be read back with the same
        /// crypto instance it wrote with.
        /// </summary>
        private readonly Aes _aes = Aes.Create();

        /// <summary>
        /// Counts Encrypt calls only; decryption is not counted.
        /// </summary>
        public int Calls { get; private set; }

        public byte[] Encrypt(byte[] data)
        {
            Calls++;
            return _aes.EncryptCbc(data, new byte[16]);
        }

        public byte[] Decrypt(byte[] data) => _aes.DecryptCbc(data, new byte[16]);

        /// <summary>
        /// A new key makes data encrypted before the reset unreadable.
        /// </summary>
        public void Reset() => _aes.GenerateKey();
    }

    internal class TestLogger : ILogger
    {
        /// <summary>
        /// Discards every log call.
        /// </summary>
        public void Log(LogEventLevel level, EventCode code, string message, Exception error = null, bool sendReport = false, params object[] arguments)
        {
        }
    }

    /// <summary>A downloaded folder as the mailbox cache reads it.</summary>
    internal class TestFolder : IMailboxFolder
    {
        public TestFolder(string id, string displayName, MailboxFolderType type = MailboxFolderType.Inbox)
        {
            Id = id;
            DisplayName = displayName;
            Type = type;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public MailboxFolderType Type { get; }
        public int UnreadCount { get; set; }
        /// <summary>
        /// Fixed values: only the id, display name, type and unread count vary between tests.
        /// </summary>
        public int TotalCount => 0;
        public bool HasSubFolders { get; set; }
        public bool IsExpanded { get; set; }
        public bool IsInitialized => false;
        public double DisplayOrder => 0;

        /// <summary>
        /// The cache only reads properties; any call to these methods fails the test.
        /// </summary>
        public Task<IEnumerable<IMailboxFolder>> GetSubFolders(bool ignoreCache = false) => throw new NotSupportedException();
        public Task<FolderMessageResult> GetMessages(int start, int count) => throw new NotSupportedException();
        public Task<IMailMessage> GetMessageContent(string messageId, bool previewOnly = false) => throw new NotSupportedException();
        public Task<FolderSearchResult> SearchMessages(string searchTerm, int offset, int count) => throw new NotSupportedException();
        public Task Sync(bool notify = true) => throw new NotSupportedException();
        public Task AddMessage(IMailMessage message) => throw new NotSupportedException();
        public bool ContainsMessage(string messageId) => throw new NotSupportedException();
        public Task RemoveMessage(string messageId) => throw new NotSupportedException();
        public void UpdateMessage(IMailMessage message) => throw new NotSupportedException();
        public Task MoveMessage(string messageId, IMailboxFolder destinationFolder) => throw new NotSupportedException();
    }

    /// <summary>A new empty folder under the temp folder, deleted afterwards.</summary>
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// Only a path: the folder exists once a test or the code under test creates it.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "obx-storage-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The check is needed because a test may never create the folder.
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
