/*
 * Tests the SQLite folder cache of one mailbox folder. Sync with Add actions creates rows that
 * count as records but hold no message until Update fills them. GetRange pages newest first by
 * time, Search matches text case-insensitively with paging, and Read actions and Remove change
 * rows. Sync state and attachment bytes stay on disk and are seen by a new SqLiteFolderCache
 * opened on the folder's path, and search skips a message that lacks sender, subject and preview.
 */
using System;
using System.Linq;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Models;
using Xunit;

namespace Obrabex.Mobile.Mail.Storage.Tests
{
    public class FolderCacheTests : TempFolderTest
    {
        /// <summary>
        /// Message n is n hours after this start, so a higher n is newer.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The id "m" + n matches the rows that Sync adds for the same n.
        /// </summary>
        static MailMessage Message(int n, string subject) => new MailMessage
        {
            Id = "m" + n,
            Subject = subject,
            Preview = "preview of " + subject,
            TimeUtc = Start.AddHours(n),
            Sender = new MailRecipient("sender" + n + "@example.org", "Sender " + n),
            To = new[] { new MailRecipient("me@example.org", "Me") },
            MessageBody = MessageBody.CreateFromPlainText("body " + n)
        };

        [Fact]
        public void SyncedMessagesArePagedSearchedUpdatedAndRemoved()
        {
            var cache = new SQLiteMailboxCache(Folder, "user@example.org", new TestCrypto(), new TestLogger()).GetFolderCache("inbox");
            // Adds rows m1 to m3 with only their times, not their content.
            cache.Sync(Enumerable.Range(1, 3).Select(n => new CacheSync("m" + n, CacheSyncAction.Add) { TimeUtc = Start.AddHours(n) }));

            Assert.Equal(3, cache.TotalRecords());
            // The rows hold no messages yet, so the range does not count as loaded and Get finds
            // nothing.
            Assert.False(cache.HasRange(0, 2));
            Assert.Null(cache.Get("m1"));

            // Update fills all three rows with full messages.
            cache.Update(new[] { Message(1, "Invoice March"), Message(2, "Lunch"), Message(3, "Invoice April") }, CachedState.Full);

            Assert.True(cache.HasRange(0, 3));
            // Newest first: m3 at Start + 3 h, then m2 at Start + 2 h.
            Assert.Equal(new[] { "m3", "m2" }, cache.GetRange(0, 2).Select(m => m.Message.Id));
            // Offset 2 with count 2 holds only m1, since there are three rows.
            var last = Assert.Single(cache.GetRange(2, 2));
            Assert.Equal("Invoice March", last.Message.Subject);
            Assert.Equal("body 1", last.Message.MessageBody.PlainText);
            Assert.Equal("me@example.org", Assert.Single(last.Message.To).Address);
            Assert.Equal(CachedState.Full, last.LoadedState);

            // "invoice" matches "Invoice April" and "Invoice March" regardless of case; count 1
            // returns the newer m3, and HasMoreResults tells that m1 also matches.
            var found = cache.Search("invoice", 0, 1, true);
            Assert.Equal("m3", Assert.Single(found.Messages).Message.Id);
            Assert.True(found.HasMoreResults);
            Assert.Equal("m2", Assert.Single(cache.Search("sender2", 0, 10, true).Messages).Message.Id);

            // A Read action with IsRead set updates the flag of a stored message.
            cache.Sync(new[] { new CacheSync("m1", CacheSyncAction.Read) { IsRead = true } });
            Assert.True(cache.Get("m1").Message.Read);

            cache.Remove("m2");
            Assert.Equal(2, cache.TotalRecords());
            Assert.False(cache.Contains("m2"));
            // After removing m2, paging still runs newest first over the rows left.
            Assert.Equal(new[] { "m3", "m1" }, cache.GetRange(0, 10).Select(m => m.Message.Id));
        }

        [Fact]
        public void SyncStateAndAttachmentsAreKeptOnDisk()
        {
            var cache = new SQLiteMailboxCache(Folder, "user@example.org", new TestCrypto(), new TestLogger()).GetFolderCache("inbox");
            // A new folder cache is not initialized until it has a sync state.
            Assert.False(cache.Initialized);

            cache.SyncState = "state-1";
            cache.WriteAttachmentData("att/1", new byte[] { 1, 2, 3 });

            // The folder cache sits under Folder/user/folders/inbox and is opened here directly,
            // without the mailbox cache.
            var reopened = new SqLiteFolderCache(System.IO.Path.Combine(Folder, "user@example.org", "folders", "inbox"), new TestLogger());
            Assert.True(reopened.Initialized);
            Assert.Equal("state-1", reopened.SyncState);
            Assert.Equal(new byte[] { 1, 2, 3 }, reopened.GetAttachmentData("att/1"));
            // An attachment key that was never written gives null.
            Assert.Null(reopened.GetAttachmentData("att/2"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SearchPassesOverADraftWithoutSenderOrSubject(bool includePreview)
        {
            var cache = new SQLiteMailboxCache(Folder, "user@example.org", new TestCrypto(), new TestLogger()).GetFolderCache("drafts");
            cache.Sync(Enumerable.Range(1, 2).Select(n => new CacheSync("m" + n, CacheSyncAction.Add) { TimeUtc = Start.AddHours(n) }));
            // The draft has no subject, sender or preview; search must pass over these nulls
            // without matching the draft.
            var draft = Message(2, null);
            draft.Sender = null;
            draft.Preview = null;
            cache.Update(new[] { Message(1, "Invoice March"), draft }, CachedState.Full);

            var found = cache.Search("invoice", 0, 10, includePreview);

            Assert.Equal("m1", Assert.Single(found.Messages).Message.Id);
        }
    }
}
