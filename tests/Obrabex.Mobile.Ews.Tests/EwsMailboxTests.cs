/*
 * Drives the Exchange mailbox stack end to end against a mail store kept in a folder. Each test
 * creates Alice and Bob accounts in a fresh store and delivers messages straight into it. It then
 * signs in through a Session that wires credentials, operations, durable requests, a folder
 * factory and the mailbox provider over a per-account folder. The tests sync folders and check
 * paging, subfolders, pull changes, attachments, read flags, moves, deletes, offline queuing,
 * sending, the outbox, drafts and inline images. Results are checked both against the server
 * operations and against the folders' cached state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Akavache;
using EwsStore;
using MimeKit;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Storage;
using Obrabex.Mobile.Mail.Storage.Services;
using Prism.Events;
using Xunit;

namespace Obrabex.Mobile.Ews.Tests
{
    /// <summary>
    /// Shared by every test in the class through IClassFixture: one temp root, deleted with
    /// everything under it after the class has run.
    /// </summary>
    public class TempFolder : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "obx-ews-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }

    // The store's folder is a process-wide setting: only this class sets it (its tests run one by one).
    public class EwsMailboxTests : IClassFixture<TempFolder>
    {
        private const string Server = "localhost";
        private const string Alice = "alice@example.com";
        private const string Bob = "bob@example.com";

        /// <summary>
        /// A per-test folder under the fixture root. xUnit builds a new class instance for each
        /// test, so each test gets its own store and its own session folders.
        /// </summary>
        private readonly string _folder;

        public EwsMailboxTests(TempFolder temp)
        {
            _folder = Path.Combine(temp.Root, Guid.NewGuid().ToString("N"));
            // The store takes its directory from this environment variable, so it is set before
            // the accounts are created; both accounts then live in this test's store.
            Environment.SetEnvironmentVariable(MailStore.DirectoryVariable, Path.Combine(_folder, "store"));
            MailStore.CreateAccount(Server, Alice, "alice-pw", "Alice");
            MailStore.CreateAccount(Server, Bob, "bob-pw", "Bob");
        }

        /// <summary>
        /// One signed-in device. The session is also the blob cache factory handed to the durable
        /// request store, so queued requests go to a JSON cache in the account's folder.
        /// </summary>
        private class Session : IBlobCacheFactory
        {
            private readonly string _folder;

            public Session(string folder, string address, string password)
            {
                _folder = folder;
                // Created before TestDevice, which opens its mailbox cache in this folder.
                Directory.CreateDirectory(folder);
                Device = new TestDevice(folder, new Credentials(address, password, Server));
                var events = new EventAggregator();
                var analytics = new TestAnalytics();
                var credentialFactory = new MailboxCredentialProviderFactory(Device, Device.Logger);
                Operations = new ExchangeOperations(credentialFactory);
                Requests = new DurableRequestStore(this);
                var folderFactory = new MailboxFolderFactory(events, Device, Device.Logger, Operations, Requests, analytics);
                // The folder factory, the provider and the pull notifier share one operations
                // instance and one request store, so they all use the same credential factory.
                Provider = new MailboxProvider(events, Device, Device.Logger, null, null, Requests, credentialFactory, analytics,
                    folderFactory, new EwsPullNotifier(Operations, Device.Logger));
            }

            public TestDevice Device { get; }
            public IExchangeOperations Operations { get; }
            public IDurableRequestStore Requests { get; }
            public MailboxProvider Provider { get; }
            /// <summary>
            /// Looked up from the provider on each access rather than kept.
            /// </summary>
            public IMailbox Mailbox => Provider.GetActiveMailbox();

            public IBlobCache GetCache() => new JsonFileBlobCache(_folder);

            public void ResetCache()
            {
            }

            public async Task<IMailboxFolder> Folder(MailboxFolderType type, bool sync = true)
            {
                // Picks the only root folder of the wanted type that is also updatable. Single
                // throws, failing the test, if there is none or more than one.
                var folder = (await Mailbox.GetRootFolders()).Single(x => x.Type == type && x is IUpdatableMailboxFolder);
                if (sync)
                {
                    // Synced with notify set to false before the test reads counts or messages;
                    // callers pass sync: false to skip this step.
                    await folder.Sync(false);
                }

                return folder;
            }
        }

        /// <summary>
        /// Each address gets its own subfolder. Two sessions for the same address therefore share
        /// cache files, while Alice and Bob never do.
        /// </summary>
        private Session SignIn(string address, string password) => new Session(Path.Combine(_folder, address), address, password);

        /// <summary>
        /// Puts a message from a fixed outside sender into Alice's mailbox on the server and
        /// returns the id the store assigns. An attachment is added only when a file name is given.
        /// </summary>
        private static string Deliver(string subject, string html = "<p>Hello</p>", string fileName = null, byte[] content = null)
        {
            var body = new BodyBuilder { HtmlBody = html };
            if (fileName != null)
            {
                body.Attachments.Add(fileName, content);
            }

            return MailStore.Deliver(Server, Alice, new MimeMessage(new[] { new MailboxAddress("Carol", "carol@example.org") },
                new[] { new MailboxAddress("Alice", Alice) }, subject, body.ToMessageBody()));
        }

        [Theory]
        [InlineData("alice-pw", "localhost", null)]
        [InlineData("wrong", "localhost", typeof(CredentialException))]
        [InlineData("alice-pw", "mail.example.org", typeof(ConnectionException))]
        public async Task CredentialsAreCheckedAgainstTheServersAccount(string password, string server, Type error)
        {
            // The session itself always signs in with the right password; only the credentials
            // passed to ValidateCredentials vary. A wrong password must give CredentialException,
            // an unknown server ConnectionException, and good credentials no exception at all.
            var session = SignIn(Alice, "alice-pw");
            // as the Exchange sign-in page checks them: before the mailbox type is set
            await session.Device.Settings.SetValueAsString("SDX_MAILBOX_TYPE", null);

            var exception = await Record.ExceptionAsync(() => session.Provider.GetMailbox(Obrabex.Mobile.Common.Contracts.MailboxType.Exchange).ValidateCredentials(new Credentials(Alice, password, server)));

            // exception?.GetType() is null when nothing was thrown, which matches the null
            // expected for the valid row.
            Assert.Equal(error, exception?.GetType());
        }

        [Fact]
        public async Task FolderIsSyncedIntoTheCacheAndPaged()
        {
            Deliver("Message 0");
            Deliver("Message 1");
            Deliver("Message 2");
            var session = SignIn(Alice, "alice-pw");

            var folders = await session.Mailbox.GetRootFolders();
            var inbox = await session.Folder(MailboxFolderType.Inbox);
            // Pages by start and count: start 0 count 2, then start 2 count 2, so three messages
            // split as two and one. Order across pages is not asserted, hence the sort below.
            var first = (await inbox.GetMessages(0, 2)).Messages.ToList();
            var rest = (await inbox.GetMessages(2, 2)).Messages.ToList();

            Assert.Equal(new[] { "Deleted Items", "Drafts", "Inbox", "Junk Email", "Outbox", "Sent Items", "Sent Packages" },
                folders.Select(x => x.DisplayName).OrderBy(x => x));
            Assert.Equal(3, inbox.TotalCount);
            Assert.Equal(2, first.Count);
            Assert.Equal(new[] { "Message 0", "Message 1", "Message 2" }, first.Concat(rest).Select(x => x.Subject).OrderBy(x => x));
        }

        [Fact]
        public async Task SubFoldersAreDownloadedAndThenReadFromTheCache()
        {
            MailStore.CreateFolder(Server, Alice, "Inbox", "Projects");
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox, false);

            // ignoreCache true makes the first session fetch the subfolder. The second session,
            // for the same address, shares that cache folder and must find the subfolder with
            // ignoreCache false.
            Assert.Equal("Projects", Assert.Single(await inbox.GetSubFolders(true)).DisplayName);
            var again = await SignIn(Alice, "alice-pw").Folder(MailboxFolderType.Inbox, false);
            Assert.Equal("Projects", Assert.Single(await again.GetSubFolders(false)).DisplayName);
        }

        [Fact]
        public async Task NewMailIsSyncedThroughThePullSubscription()
        {
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox);
            // Called once before the delivery so that the counted call afterwards reports only the
            // new message. The third call checks that the same change is not reported twice.
            await session.Mailbox.GetChanges();
            Deliver("Late news");

            var changes = await session.Mailbox.GetChanges();

            Assert.Equal(1, changes.Count);
            Assert.Equal(1, inbox.TotalCount);
            Assert.Equal(1, inbox.UnreadCount);
            Assert.Equal(0, (await session.Mailbox.GetChanges()).Count);
        }

        [Fact]
        public async Task MessageContentComesWithItsAttachment()
        {
            var data = new byte[] { 1, 2, 3, 4, 5 };
            // The id Deliver returns is used directly as the folder's message id.
            var id = Deliver("Report", "<p>See the report</p>", "report.pdf", data);
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox);

            var message = await inbox.GetMessageContent(id);

            Assert.Contains("See the report", message.MessageBody.Html);
            var attachment = Assert.Single(message.Attachments);
            Assert.Equal("report.pdf", attachment.Filename);
            Assert.Equal(data, await attachment.GetContentAsync());
        }

        [Fact]
        public async Task MarkAsReadSetsTheFlagOnTheServerAndInTheCache()
        {
            var id = Deliver("Read me");
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox);
            // Lists messages first so the message is in the folder's cached list before it is
            // marked.
            await inbox.GetMessages(0, 10);

            await session.Mailbox.MarkAsRead(new MailMessage { Id = id });

            // Checked in two places: on the server through the operations object, and in the
            // folder's cached list and unread count.
            Assert.True((await session.Operations.GetItem(id)).IsRead);
            Assert.True(Assert.Single((await inbox.GetMessages(0, 10)).Messages).Read);
            Assert.Equal(0, inbox.UnreadCount);
        }

        [Fact]
        public async Task MovedMessageLeavesTheFolderForTheOther()
        {
            var id = Deliver("Move me");
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox);
            var junk = await session.Folder(MailboxFolderType.Junk);

            await inbox.MoveMessage(id, junk);
            // Only the destination is synced again; the source must already have dropped the
            // message locally.
            await junk.Sync(false);

            Assert.False(inbox.ContainsMessage(id));
            Assert.Equal("Move me", Assert.Single((await junk.GetMessages(0, 10)).Messages).Subject);
        }

        [Fact]
        public async Task DeletedMessageGoesToDeletedItems()
        {
            var id = Deliver("Delete me");
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox);
            var deleted = await session.Folder(MailboxFolderType.Deleted);

            await inbox.RemoveMessage(id);
            await deleted.Sync(false);

            Assert.False(inbox.ContainsMessage(id));
            Assert.Equal("Delete me", Assert.Single((await deleted.GetMessages(0, 10)).Messages).Subject);
        }

        [Fact]
        public async Task DeleteWhileOfflineIsQueuedAsADurableRequest()
        {
            var id = Deliver("Later");
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox);
            // With the device offline, the delete is not sent. It is stored as a durable request
            // tagged Delete that carries the item id, the message leaves the local folder, and the
            // item is still on the server.
            session.Device.Online = false;

            await inbox.RemoveMessage(id);

            var request = Assert.IsType<DurableRequest<DeleteOperationData>>(Assert.Single(await session.Requests.GetRequests()));
            Assert.Equal("Delete", request.Tag);
            Assert.Equal(id, request.RequestData.ItemId);
            Assert.False(inbox.ContainsMessage(id));
            Assert.Equal(id, (await session.Operations.GetItem(id)).Id.UniqueId);
        }

        [Fact]
        public async Task SentMailReachesTheRecipientsInboxAndTheSendersSentItems()
        {
            var alice = SignIn(Alice, "alice-pw");
            await alice.Mailbox.SendMessage(new SentMailMessage(new MailMessage
            {
                Id = Guid.NewGuid().ToString("N"), Subject = "Lunch?", To = new[] { new MailRecipient(Bob, "Bob") },
                MessageBody = new MessageBody("At noon", null)
            }));

            // SyncOutbox pushes the sent message to the server. After that, Bob's inbox holds it
            // with Alice as sender, and Alice's Sent Items holds it too.
            await alice.Mailbox.SyncOutbox(null);

            var bobsInbox = await SignIn(Bob, "bob-pw").Folder(MailboxFolderType.Inbox);
            var received = Assert.Single((await bobsInbox.GetMessages(0, 10)).Messages);
            Assert.Equal("Lunch?", received.Subject);
            Assert.Equal(Alice, received.Sender.Address);
            var sent = await alice.Folder(MailboxFolderType.SentItems);
            Assert.Equal("Lunch?", Assert.Single((await sent.GetMessages(0, 10)).Messages).Subject);
        }

        [Fact]
        public async Task MessageWaitingInTheOutboxIsListedAsAnOutboxMessageAndQueuedAgainOnRetry()
        {
            var alice = SignIn(Alice, "alice-pw");
            var queuedTimes = 0;
            // Counts SentMessageAdded: once for the send and once for RetryMessage, hence the
            // expected 2.
            alice.Mailbox.SentMessageAdded += (s, e) => queuedTimes++;
            await alice.Mailbox.SendMessage(new SentMailMessage(new MailMessage
            {
                Id = Guid.NewGuid().ToString("N"), Subject = "Queued", To = new[] { new MailRecipient(Bob, "Bob") }, MessageType = MessageType.Package
            }));

            // The outbox is picked by its concrete type rather than by folder type.
            var outbox = (await alice.Mailbox.GetRootFolders()).OfType<OutboxFolder>().Single();
            var queued = Assert.Single((await outbox.GetMessages(0, 10)).Messages);
            var changed = await outbox.GetMessageContent(queued.Id);
            await alice.Mailbox.RetryMessage(queued.Id);
            alice.Mailbox.CancelSend(queued.Id);

            // Both the listed entry and its content report MessageType.Outbox, although the
            // message was sent as a Package.
            Assert.Equal(MessageType.Outbox, queued.MessageType);
            Assert.Equal(MessageType.Outbox, changed.MessageType);
            Assert.Equal(2, queuedTimes);
        }

        [Fact]
        public async Task DraftKeepsItsClassification()
        {
            var alice = SignIn(Alice, "alice-pw");
            await alice.Mailbox.SaveToDrafts(new MailMessage
            {
                Id = Guid.NewGuid().ToString("N"), Subject = "Plan", MessageBody = new MessageBody("Draft", null),
                Classification = new MessageClassification { Id = "Confidential" }
            }, SendType.New);

            var drafts = await alice.Folder(MailboxFolderType.Drafts);
            var draft = Assert.Single((await drafts.GetMessages(0, 10)).Messages);

            // The classification must survive in the draft's full content, not just in the list
            // entry.
            Assert.Equal("Confidential", (await drafts.GetMessageContent(draft.Id)).Classification?.Id);
        }

        [Fact]
        public async Task InlineImageOfACachedMessageIsFetchedFromTheServer()
        {
            var logo = new byte[] { 9, 8, 7, 6 };
            var body = new BodyBuilder { HtmlBody = "<p><img src=\"cid:logo@example.org\"></p>" };
            body.LinkedResources.Add("logo.png", logo).ContentId = "logo@example.org";
            var id = MailStore.Deliver(Server, Alice, new MimeMessage(new[] { new MailboxAddress("Carol", "carol@example.org") },
                new[] { new MailboxAddress("Alice", Alice) }, "Newsletter", body.ToMessageBody()));
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox);
            // The first call caches the message. The second call reads it from the cache, and its
            // inline image must still yield the original bytes by Content-ID.
            await inbox.GetMessageContent(id);

            var cached = await inbox.GetMessageContent(id);

            var inline = Assert.Single(cached.MessageBody.InlineAttachments);
            Assert.Equal("logo@example.org", inline.Id);
            Assert.Equal(logo, await inline.GetContentAsync());
        }

        [Fact]
        public async Task DeletingAMessageAlreadyGoneFromTheServerTakesItOutOfTheFolder()
        {
            var id = Deliver("Gone already");
            var session = SignIn(Alice, "alice-pw");
            var inbox = await session.Folder(MailboxFolderType.Inbox);
            await inbox.GetMessages(0, 10);
            // Hard-deletes the item on the server without the folder knowing. The later
            // RemoveMessage then targets an item that no longer exists and must still drop it
            // locally.
            await session.Operations.DeleteMessage(Microsoft.Exchange.WebServices.Data.DeleteMode.HardDelete, id);

            await inbox.RemoveMessage(id);

            Assert.False(inbox.ContainsMessage(id));
        }
    }
}
