/*
 * Provides an in-memory mailbox for test mode: TestMailbox builds a fixed tree of folders and
 * sample messages, and TestMailboxCache mirrors folder lists into cached snapshots. Folders are
 * built on the first GetFolders call, so GetFolders must run before any method that reads
 * _folders. Sent messages go into a static outbox, and SyncOutbox later moves them into the Sent
 * Items folder. Read, delete and move operations find messages by searching top-level TestFolder
 * instances only. The outbox, the sent packages folder and the current user are static, so every
 * TestMailbox instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Models;
using Prism.Events;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    /// <summary>
    /// Simulates network latency with fixed delays and keeps every change in memory until
    /// ClearCache discards the folder tree.
    /// </summary>
    public class TestMailbox : IMailbox
    {
        /// <summary>
        /// Built once per process and shared by contact search and by the draft that is addressed
        /// to every contact.
        /// </summary>
        private static readonly MailRecipient[] Contacts = GetTestContacts();
        /// <summary>
        /// Static, so messages queued by one instance can be synced by another; only
        /// ClearCache(true) replaces it.
        /// </summary>
        private static TestOutbox _outbox = new TestOutbox();
        /// <summary>
        /// Reused in every rebuilt folder list, so its contents survive ClearCache while all other
        /// folders are recreated.
        /// </summary>
        private static IMailboxFolder _sentPackages = new SentPackagesFolder();
        /// <summary>
        /// Set by each constructor and read when the inbox is built, so inbox messages are
        /// addressed to whichever user the latest instance found.
        /// </summary>
        private static string _currentUser;

        private readonly IDeviceServices _deviceServices;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Stays null until the first GetFolders call and becomes null again after ClearCache.
        /// </summary>
        private List<IMailboxFolder> _folders;

        public TestMailbox(IEventAggregator eventAggregator, IDeviceServices deviceServices)
        {
            _eventAggregator = eventAggregator;
            _deviceServices = deviceServices;

            // Must run before GetTestFolders, which puts _currentUser in the To list of every
            // inbox message.
            SetupCurrentUser();
        }

        /// <summary>
        /// Raised after each SendMessage call, once the message is saved to the outbox.
        /// </summary>
        public event EventHandler SentMessageAdded;

        public async Task<IEnumerable<IMailboxFolder>> GetRootFolders(bool force) => await GetFolders(force);
        /// <summary>
        /// Every call records the test mailbox type. Only the first call after construction or
        /// ClearCache waits five seconds and builds the folders; the force flag does not trigger a
        /// rebuild.
        /// </summary>
        public async Task<IEnumerable<IMailboxFolder>> GetFolders(bool force)
        {
            await _deviceServices.Settings.SetMailboxType(MailboxType.Test);

            if (_folders == null)
            {
                await Task.Delay(5000);

                _folders = GetTestFolders(this, Contacts);
            }

            return _folders;
        }

        /// <summary>
        /// Looks only at top-level folders, so subfolder ids return null; the recursive private
        /// overload also searches subfolders.
        /// </summary>
        public Task<IMailboxFolder> GetFolder(string folderId) => Task.FromResult(_folders.SingleOrDefault(folder => folder.Id == folderId));

        /// <summary>
        /// The message is queued only, not placed in any folder, until SyncOutbox runs.
        /// </summary>
        public async Task SendMessage(ISentMailMessage sentMessage)
        {
            await _outbox.Save(sentMessage);
            SentMessageAdded?.Invoke(this, EventArgs.Empty);
        }

        public Task<MailRecipient> GetAccountDetails() => Task.FromResult(new MailRecipient("sender@domain.com", "Test User"));

        /// <summary>
        /// Changes the Read flag on the stored message found by id, not on the instance passed in;
        /// messages in subfolders cannot be found and cause a MailboxException.
        /// </summary>
        public Task MarkAsRead(IMailMessage message)
        {
            var messageToUpdate = FindMessage(message.Id);

            if (messageToUpdate == null)
            {
                throw new MailboxException("Message not found");
            }

            messageToUpdate.Read = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Mirrors MarkAsRead but takes an id and clears the flag; it runs synchronously even
        /// though it is declared async.
        /// </summary>
        public async Task MarkAsUnread(string messageId)
        {
            var messageToUpdate = FindMessage(messageId);

            if (messageToUpdate == null)
            {
                throw new MailboxException("Message not found");
            }

            messageToUpdate.Read = false;
        }

        /// <summary>
        /// string.Contains compares ordinally, so matching is case-sensitive; for example, a filter
        /// of "sam" matches a lowercase address but not the display name "Sam". Where is deferred
        /// and runs when the caller enumerates.
        /// </summary>
        public Task<IEnumerable<MailRecipient>> SearchContacts(string filter) => Task.FromResult(Contacts
            .Where(x => x.DisplayName.Contains(filter) || x.Address.Contains(filter)));

        /// <summary>
        /// The encryption service is not used; after a three-second delay each queued message's
        /// content is added to Sent Items and then removed from the outbox.
        /// </summary>
        public async Task SyncOutbox(IMailEncryptionService encryptionService)
        {
            if (_outbox != null)
            {
                await Task.Delay(3000);
                // Copying to a list lets the loop remove entries from the outbox without changing
                // the sequence it is iterating.
                var messages = _outbox.GetAll().ToList();

                // First throws if no Sent folder exists, so this requires GetFolders to have built
                // the folder list.
                var sentFolder = _folders.First(x => x.Type == MailboxFolderType.Sent);

                foreach (var message in messages)
                {
                    await sentFolder.AddMessage(message.Content);

                    _outbox.Remove(message);
                }
            }
        }

        /// <summary>
        /// Saves a draft by adding it, or replaces an earlier draft by removing the message with
        /// messageId first; a messageId that does not match any draft just adds the new draft.
        /// </summary>
        public Task SaveToDrafts(IMailMessage message, SendType replyType, string messageId = null)
        {
            var draftsFolder = _folders.FirstOrDefault(x => x.Type == MailboxFolderType.Drafts) as TestFolder;
            if (draftsFolder == null)
            {
                throw new InvalidOperationException("No drafts folder found");
            }

            if (messageId == null)
            {
                draftsFolder.AddMessage(message);
                return Task.CompletedTask;
            }

            draftsFolder.RemoveMessage(messageId);
            draftsFolder.AddMessage(message);
            return Task.CompletedTask;
        }

        public void PruneCache()
        {
        }

        public Task<long?> MaxMessageSizeAsync() => Task.FromResult<long?>(null);

        public void CancelSend(string messageId) => _outbox.Remove(messageId);
        public Task RetryMessage(string messageId) => _outbox.ClearErrorStatus(messageId);
        public Task ValidateCredentials(Credentials credsToTest) => Task.CompletedTask;
        public Task<IEnumerable<MailRecipient>> ExpandDistributionList(IEnumerable<MailRecipient> recipients) =>
             Task.FromResult(recipients);

        /// <summary>
        /// Always true, so callers always use SearchMessages instead of a fallback.
        /// </summary>
        public bool CanSearchMessages => true;

        /// <summary>
        /// Delegates to the matching top-level folder's own search with the offset and count
        /// unchanged. An unknown folder, or a folder list that is not built yet, gives an empty
        /// result with HasMoreResults false.
        /// </summary>
        public async Task<MailboxSearchResult> SearchMessages(string searchTerm, IMailboxFolder folder, int offset, int count, bool previousSearchOffline)
        {
            IEnumerable<IMailMessage> messages = new List<IMailMessage>();
            FolderSearchResult folderResult = null;
            var folderToSearch = _folders?.FirstOrDefault(f => f.Id == folder.Id);

            if (folderToSearch != null)
            {
                folderResult = await folderToSearch.SearchMessages(searchTerm, offset, count);
                messages = folderResult.Messages;
            }

            // OfflineSearch is always false because every search runs against in-memory folders.
            return new MailboxSearchResult
            {
                Messages = messages,
                OfflineSearch = false,
                HasMoreResults = folderResult?.HasMoreResults ?? false
            };
        }

        public Task<GetChangesResponse> GetChanges(bool initializeOnly = false, bool shouldSyncFolders = true) => Task.FromResult(GetChangesResponse.Empty);

        /// <summary>
        /// The next GetFolders call rebuilds everything with new ids and sample messages, so reads,
        /// moves and drafts are lost; the sent packages folder and, unless deleteOutbox is set, the
        /// outbox keep their contents.
        /// </summary>
        public void ClearCache(bool deleteOutbox)
        {
            _folders = null;
            if (deleteOutbox)
            {
                // Replaces the static outbox shared by all TestMailbox instances, not just this
                // one.
                _outbox = new TestOutbox();
            }
        }

        public Task<byte[]> GetUserImage(string email) => Task.FromResult(Array.Empty<byte>());

        public bool CanComposeEmail() => true;

        /// <summary>
        /// Returns false when no outbox message has the given id.
        /// </summary>
        public bool DoesOutboundMessageRequireRegistration(string messageId) => _outbox.Get(messageId)?.NeedsRegistering ?? false;

        /// <summary>
        /// Contains no await, so it runs to completion inside the constructor; Result blocks until
        /// the stored sender credentials are read.
        /// </summary>
        private async void SetupCurrentUser()
        {
            // With no stored sender credentials a fixed test address is used, so the inbox always
            // has a recipient.
            var credentials = _deviceServices.Credentials.GetCredentials(CredentialType.Sender).Result;
            if (credentials != null)
            {
                _currentUser = credentials.Email;
            }
            else
            {
                _currentUser = "test.mode@sample.example";
            }
        }

        /// <summary>
        /// Returns a new array of five recipients on each call; the static Contacts field holds one
        /// of them.
        /// </summary>
        public static MailRecipient[] GetTestContacts()
        {
            return new[]
            {
                new MailRecipient("homer@simpsons.adam", "Homer Simpson"),
                new MailRecipient("marge@simpsons.adam", "Marge Simpson"),
                new MailRecipient("alex.carter@sample.example", "Alex Carter"),
                new MailRecipient("robin.hale@sample.example", "Robin Hale"),
                new MailRecipient("sam.north@sample.example", "Sam")
            };
        }

        /// <summary>
        /// Builds the top-level order: Outbox, sent packages, Inbox, Deleted Items, Drafts, Sent
        /// Items, then a custom tree. Fixed folder ids let lookups by id work across rebuilds,
        /// while custom folders get new ids each time.
        /// </summary>
        public List<IMailboxFolder> GetTestFolders(IMailbox mailbox, MailRecipient[] contacts)
        {
            var folders = new List<IMailboxFolder>();

            // The four drafts cover two recipients that share an address, a draft addressed to
            // every contact, and two drafts with no recipients, one with a long subject.
            var draftsFolder = new TestFolder(mailbox, MailboxFolderType.Drafts, "Drafts", "Drafts");

            draftsFolder.AddMessage(new MailMessage
            {
                Id = Guid.NewGuid().ToString(),
                Subject = "test draft with recipients",
                To = new[]
                {
                    new MailRecipient("test@domain.com", "Display Name"),
                    new MailRecipient("test@domain.com", "Why this fella have a very long name which is a bit odd")
                },
                MessageType = MessageType.Draft,
                Read = true
            });

            // ToArray copies the contacts, so changes to this draft's recipients do not touch the
            // shared array.
            draftsFolder.AddMessage(new MailMessage
            {
                Id = Guid.NewGuid().ToString(),
                Subject = "test draft with recipients",
                To = contacts.ToArray(),
                MessageType = MessageType.Draft,
                Read = true
            });

            draftsFolder.AddMessage(new MailMessage
            {
                Id = Guid.NewGuid().ToString(),
                Subject = "Draft message no recipients",
                MessageType = MessageType.Draft,
                Read = true
            });

            draftsFolder.AddMessage(new MailMessage
            {
                Id = Guid.NewGuid().ToString(),
                Subject = "Draft message with a long subject that some people like to write",
                MessageType = MessageType.Draft,
                Read = true
            });

            // Holds one message flagged HasError, so the UI shows a failed send without any real
            // sending.
            var outboxFolder = new TestFolder(mailbox, MailboxFolderType.OutboxSynchronizing, "outbox", "Outbox", 7);
            outboxFolder.AddMessage(new MailMessage { HasError = true, Subject = "Simulate a sending error", MessageType = MessageType.External });

            folders.Add(outboxFolder);
            folders.Add(_sentPackages);

            // Six messages, all addressed to the current user: one encrypted with an attachment,
            // two unread, and three already read.
            var inboxFolder = new TestFolder(mailbox, MailboxFolderType.Inbox, "inbox", "Inbox", 0, 0);

            inboxFolder.AddMessage(CreateEncryptedMessage("Confidential information", "hr@work.com",
                new string[] { _currentUser }, MessageType.Protected));
            inboxFolder.AddMessage(CreateMessage("Q4 Bonus", "big.boss@work.com",
                new string[] { _currentUser }, MessageType.Protected));
            inboxFolder.AddMessage(CreateMessage("Build Failed", "azure.devops@microsoft.com",
                new string[] { _currentUser }, MessageType.Protected));
            inboxFolder.AddMessage(CreateMessage("Your Amazon Order", "amazon.orders@amazon.com",
                new string[] { _currentUser }, MessageType.Protected, true));
            inboxFolder.AddMessage(CreateMessage("Contact Request", "linkedin.requests@linkedin.com",
                new string[] { _currentUser }, MessageType.Protected, true));
            inboxFolder.AddMessage(CreateMessage("Account Expiration", "friend.finder@match.com",
                new string[] { _currentUser }, MessageType.Protected, true));

            folders.Add(inboxFolder);
            folders.Add(new TestFolder(mailbox, MailboxFolderType.Trash, "deleteditems", "Deleted Items", 2));
            folders.Add(draftsFolder);
            folders.Add(new TestFolder(mailbox, MailboxFolderType.Sent, "sentitems", "Sent Items", 2));

            // Creates a three-level tree: My Folders holds Test 1, Test 2 and Test 3; Test 3 holds
            // Test 1 to Test 4; Test 4 holds Test 1. Display names repeat across levels, but "N"
            // format gives each folder a distinct 32-digit hex id.
            var parentFolder = new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "My Folders");

            parentFolder.AddSubFolder(new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "Test 1"));
            parentFolder.AddSubFolder(new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "Test 2"));

            var test3Folder = new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "Test 3");
            test3Folder.AddSubFolder(new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "Test 1"));
            test3Folder.AddSubFolder(new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "Test 2"));
            test3Folder.AddSubFolder(new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "Test 3"));

            var test4Folder = new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "Test 4");
            test4Folder.AddSubFolder(new TestFolder(mailbox, MailboxFolderType.Custom, Guid.NewGuid().ToString("N"), "Test 1"));

            // Test 4 is filled before it is attached, so the tree is complete when it is added to
            // the list.
            test3Folder.AddSubFolder(test4Folder);
            parentFolder.AddSubFolder(test3Folder);

            folders.Add(parentFolder);

            return folders;
        }

        /// <summary>
        /// Returns the first match in list order and skips folders that are not TestFolder
        /// instances; it does not descend into subfolders.
        /// </summary>
        private IMailMessage FindMessage(string id)
        {
            foreach (var folder in _folders)
            {
                if (folder is TestFolder testFolder)
                {
                    var message = testFolder.FindMessage(id);

                    if (message != null)
                    {
                        return message;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the message from the first top-level TestFolder that holds it. A soft delete
        /// then adds it to Deleted Items, while a hard delete discards it; an unknown id does
        /// nothing and raises no error.
        /// </summary>
        public Task DeleteMessage(string messageId, bool hardDelete)
        {
            IMailMessage messageToDelete = null;
            foreach (var folder in _folders)
            {
                if (folder is TestFolder testFolder)
                {
                    messageToDelete = testFolder.FindMessage(messageId);

                    if (messageToDelete != null)
                    {
                        testFolder.DeleteMessage(messageToDelete);
                        break;
                    }
                }
            }

            // A soft delete of a message already in Deleted Items removes it and then adds it back
            // to the same folder.
            if (!hardDelete && messageToDelete != null)
            {
                var deletedItemsFolder = _folders.FirstOrDefault(x => x.Type == MailboxFolderType.Trash) as TestFolder;
                deletedItemsFolder?.AddMessage(messageToDelete);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The target is resolved recursively, so moving into a subfolder works, but the source
        /// must be a top-level folder because FindMessage does not search deeper. The target must
        /// be a TestFolder or the cast throws.
        /// </summary>
        public async Task MoveMessage(string messageId, IMailboxFolder mailboxFolder)
        {
            var folder = await GetFolder(mailboxFolder.Id, _folders);
            if (folder == null)
            {
                throw new InvalidOperationException($"{mailboxFolder.DisplayName} folder not found");
            }

            var messageToMove = FindMessage(messageId);
            if (messageToMove == null)
            {
                throw new MailboxException("Message not found");
            }

            // The message is fetched before this hard delete because the delete discards it; the
            // saved reference is then added to the target.
            await DeleteMessage(messageId, true);
            await ((TestFolder)folder).AddMessage(messageToMove);
        }

        /// <summary>
        /// Depth-first search: each folder is checked, then its whole subtree, before the next
        /// sibling, and the first id match by ordinal comparison wins.
        /// </summary>
        private async Task<IMailboxFolder> GetFolder(string folderId, IEnumerable<IMailboxFolder> folders)
        {
            foreach (var mailboxFolder in folders)
            {
                if (string.Equals(mailboxFolder.Id, folderId))
                {
                    return mailboxFolder;
                }

                var folder = await GetFolder(folderId, await mailboxFolder.GetSubFolders());
                if (folder != null)
                {
                    return folder;
                }
            }

            return null;
        }

        private static string GetDisplayNameFromEmail(string emailAddress)
        {
            // Take everything before @ and convert it to title case:
            var beforeAt = emailAddress.Split('@')[0];
            // For example "first.last@host" splits to "first.last", becomes "first last" and then
            // "First Last"; an address with no '@' uses the whole string.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(beforeAt.Replace(".", " "));
        }

        /// <summary>
        /// Each message gets a new GUID id, a fixed timestamp and an HTML body, and sender and
        /// recipient display names come from their addresses.
        /// </summary>
        private static IMailMessage CreateMessage(string subject, string senderEmailAddress,
            IEnumerable<string> toEmailAddresses, MessageType messageType = MessageType.Protected, bool isRead = false)
        {
            return new MailMessage
            {
                Id = Guid.NewGuid().ToString(),
                Subject = subject,
                Sender = MailRecipient.Create(senderEmailAddress, GetDisplayNameFromEmail(senderEmailAddress)),
                To = toEmailAddresses.Select(t => MailRecipient.Create(t, GetDisplayNameFromEmail(t))).ToArray(),
                MessageType = messageType,
                Read = isRead,
                TimeUtc = new DateTime(1999, 12, 31, 23, 59, 59),
                MessageBody = new MessageBody(string.Empty, TestUtils.CreateHtmlBody(4)),
            };
        }

        private static IMailMessage CreateEncryptedMessage(string subject, string senderEmailAddress,
            IEnumerable<string> toEmailAddresses, MessageType messageType = MessageType.Protected, bool isRead = false)
        {
            // The Attachments initializer adds to the collection MailMessage already holds instead
            // of assigning a new one; together with the "Encrypted" classification id, this is
            // what sets this message apart from CreateMessage.
            var message = new MailMessage
            {
                Id = Guid.NewGuid().ToString(),
                Subject = subject,
                Sender = MailRecipient.Create(senderEmailAddress, GetDisplayNameFromEmail(senderEmailAddress)),
                To = toEmailAddresses.Select(t => MailRecipient.Create(t, GetDisplayNameFromEmail(t))).ToArray(),
                MessageType = messageType,
                Read = isRead,
                TimeUtc = new DateTime(1999, 12, 31, 23, 59, 59),
                MessageBody = new MessageBody(string.Empty, TestUtils.CreateHtmlBody(4)),
                Attachments =
                {
                    new TestAttachment("switchattach1", "attachment.switch", 500)
                },
                Classification = new MessageClassification
                {
                    Id = "Encrypted"
                }
            };
            return message;
        }
    }

    /// <summary>
    /// Holds top-level folders in memory and converts them to cached snapshots on request. Most
    /// other members do nothing or throw NotImplementedException.
    /// </summary>
    public class TestMailboxCache : IMailboxCache
    {
        /// <summary>
        /// Replaced as a whole on each Save; the subfolders are read live from these folders when
        /// GetAllFolders runs.
        /// </summary>
        private readonly List<IMailboxFolder> _topLevelFolders = new List<IMailboxFolder>();
        /// <summary>
        /// Static and separate from TestMailbox's outbox, so messages queued there do not show up
        /// here; it is shared by every cache instance.
        /// </summary>
        private static IOutbox _outbox = new TestOutbox();

        public Task Save(IEnumerable<IMailboxFolder> topLevelFolders)
        {
            _topLevelFolders.Clear();
            _topLevelFolders.AddRange(topLevelFolders);
            return Task.CompletedTask;
        }

        public async Task AddFolder(IMailboxFolder folder, bool isTopLevel = false)
        {
            await Task.CompletedTask;
        }

        public async Task RemoveFolder(CachedMailboxFolder folder)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Snapshots the whole tree at call time, so later folder changes are not seen until it is
        /// called again.
        /// </summary>
        public async Task<IEnumerable<CachedMailboxFolder>> GetAllFolders()
        {
            var folders = new List<CachedMailboxFolder>();
            foreach (var folder in _topLevelFolders)
            {
                folders.Add(await toCachedMailboxFolder(folder));
            }
            return folders;
        }

        /// <summary>
        /// Converts the children first and then builds the parent, so each snapshot already holds
        /// its converted subtree along with the folder's current unread count and expanded state.
        /// </summary>
        private async Task<CachedMailboxFolder> toCachedMailboxFolder(IMailboxFolder folder)
        {
            var subfolders = new List<CachedMailboxFolder>();
            foreach (var subfolder in await folder.GetSubFolders())
            {
                subfolders.Add(await toCachedMailboxFolder(subfolder));
            }
            return new CachedMailboxFolder(folder.Id, folder.DisplayName, subfolders, folder.UnreadCount, folder.Type, folder.HasSubFolders, folder.IsExpanded);
        }

        public IFolderCache GetFolderCache(string folderId) => throw new NotImplementedException();
        public IOutbox GetOutbox() => _outbox;
        public void PurgeCache(TimeSpan expiry) { }
        public CachedMailboxFolder GetFolder(string folderId) => throw new NotImplementedException();
        public CachedMailboxFolder GetFolderWithSubFolders(string folderId) => throw new NotImplementedException();
        public void UpdateUnreadCount(string folderId, int unreadCount) { }
        public void SetExpanded(string folderId, bool expanded) { }
        public void SetDisplayName(string folderId, string displayName) { }

        public void UpdateFolder(CachedMailboxFolder folder) => throw new NotImplementedException();

        /// <summary>
        /// Reports every folder as initialized, and SetFolderInitialized records nothing.
        /// </summary>
        public bool IsFolderInitialized(string folderId) => true;
        public void SetFolderInitialized(string folderId) { }
        public string SyncState { get; set; }
    }
}
