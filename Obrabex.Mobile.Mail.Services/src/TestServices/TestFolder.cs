/*
 * Provides an in-memory mail folder that fills itself at construction with generated messages and
 * keeps them in one list that every read, search, move and delete works on. Artificial delays
 * imitate network latency: 3 seconds for message pages, 300 ms for content and search, and 20
 * seconds before UpdateCounts picks a random unread count. Subfolders are held in a separate list
 * that only AddSubFolder fills. Moving a message hands it to the destination folder's AddMessage
 * first and then removes it here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestFolder : IMailboxFolder
    {
        /// <summary>
        /// Order in this list is the paging order used by GetMessages and SearchMessages, and
        /// TotalCount reads its size.
        /// </summary>
        readonly List<IMailMessage> _messages = new List<IMailMessage>();

        /// <summary>
        /// Sender pool cycled by createTestMessage: message i gets entry i % 8, so message 9 has
        /// the same sender as message 1.
        /// </summary>
        readonly MailRecipient[] _recipients =
        {
            new MailRecipient("alex.morgan@sample.example", "Alex Morgan"),
            new MailRecipient("jordan.blake@sample.example", "Jordan Blake"),
            new MailRecipient("casey.rivers@sample.example", "Casey Rivers"),
            new MailRecipient("sam.porter@sample.example", "Sam Porter"),
            new MailRecipient("robin.hale@sample.example", "Robin Hale"),
            new MailRecipient("chris.norton@sample.example", "Chris Norton"),
            new MailRecipient("pat.ellis@sample.example", "Pat Ellis"),
            new MailRecipient("dana.fields@sample.example", "Dana Fields")
        };

        /// <summary>
        /// Children returned by GetSubFolders; HasSubFolders is a separate settable flag and is not
        /// derived from this list.
        /// </summary>
        readonly List<TestFolder> subFolder = new List<TestFolder>();

        public TestFolder(IMailbox mailbox, MailboxFolderType type, string id, string displayName = "",
            int messageCount = 0, int? unreadCount = null)
        {
            Type = type;
            DisplayName = displayName;
            Id = id;
            Mailbox = mailbox;
            // Generated messages get indices 0 to messageCount - 1; a zero or negative count
            // leaves the folder empty.
            for (var i = 0; i < messageCount; i++)
            {
                _messages.Add(createTestMessage(i));
            }

            // The unread count comes from the argument, not from the Read flags of the generated
            // messages; null gives 0.
            UnreadCount = unreadCount ?? 0;
        }

        public Task MoveMessage(string messageId, IMailboxFolder destinationFolder)
        {
            // The lookup runs before the removal, so the message is still present when it is
            // handed over; the caller receives the destination's add task.
            var addTask = destinationFolder.AddMessage(_messages.FirstOrDefault(x => x.Id == messageId));
            _messages.Remove(FindMessage(messageId));
            return addTask;
        }

        public Task AddMessage(IMailMessage msg)
        {
            _messages.Add(msg);
            return Task.CompletedTask;
        }

        public bool ContainsMessage(string messageId)
        {
            if (_messages == null || !_messages.Any())
                return false;
            return _messages.FirstOrDefault(x => x.Id == messageId) != null;
        }

        public Task RemoveMessage(string messageId)
        {
            var testAA = _messages?.FirstOrDefault(x => x.Id == messageId);

            if (testAA != null)
                _messages.Remove(testAA);

            return Task.CompletedTask;
        }

        public void UpdateMessage(IMailMessage msg)
        {
            // Replacement keeps the message's position in the list; a message whose Id is not
            // found is ignored rather than added.
            var found = _messages.Find(m => m.Id == msg.Id);

            if (found != null)
                _messages[_messages.IndexOf(found)] = msg;
        }

        public bool IsExpanded { get; set; }

        #region IMailboxFolder implementation

        public int UnreadCount { get; set; }

        public async Task<IEnumerable<IMailboxFolder>> GetSubFolders(bool force)
        {
            return subFolder;
        }

        public async Task<FolderMessageResult> GetMessages(int start, int count)
        {
            // Skip/Take paging: start 10 with count 5 returns positions 10 to 14, fewer near the
            // end, and an empty list past the end.
            await Task.Delay(3000);
            return new FolderMessageResult
            {
                Messages = _messages.Skip(start).Take(count).ToList()
            };
        }

        public async Task<IMailMessage> GetMessageContent(string messageId, bool previewOnly = false)
        {
            await Task.Delay(300);
            return _messages.FirstOrDefault(x => x.Id == messageId);
        }

        public async Task<FolderSearchResult> SearchMessages(string searchTerm, int offset, int count)
        {
            await Task.Delay(300);
            // Split() breaks on whitespace, and every term must occur case-insensitively in the
            // subject, sender address or sender display name, so "test 3" matches "Test Message:
            // 3" and also "Test Message: 13"; offset applies after filtering.
            var terms = searchTerm.ToLower().Split();
            return new FolderSearchResult
            {
                HasMoreResults = false,
                Messages = _messages.Where(m => terms.All(t => (m.Subject?.ToLower().Contains(t) ?? false) ||
                                                               (m.Sender?.Address?.ToLower().Contains(t) ?? false) ||
                                                               (m.Sender?.DisplayName?.ToLower().Contains(t) ?? false))).Skip(offset)
                    .Take(count).ToList()
            };
        }

        public Task Sync(bool notify = true)
        {
            return Task.CompletedTask;
        }

        public MailboxFolderType Type { get; }

        public string Id { get; }

        public string DisplayName { get; }

        public IMailbox Mailbox { get; }

        public int TotalCount => _messages.Count;

        public bool IsInitialized => true;

        /// <summary>
        /// Folders sort by the underlying integer value of their type.
        /// </summary>
        public double DisplayOrder => (int) Type;

        public bool HasSubFolders { get; set; }

        #endregion

        public void AddSubFolder(TestFolder folder)
        {
            subFolder.Add(folder);
        }

        public async Task UpdateCounts()
        {
            var rnd = new Random();
            await Task.Delay(20000);
            // Random.Next excludes its upper bound, so the count is 0 to 9.
            UnreadCount = rnd.Next(0, 10);
        }

        public IMailMessage FindMessage(string id)
        {
            return _messages?.FirstOrDefault(x => x.Id == id);
        }

        public void DeleteMessage(IMailMessage msg)
        {
            _messages.Remove(msg);
        }

        IMailMessage createTestMessage(int index)
        {
            // Message 0 is dated now and each later index one day earlier; Read is false only for
            // indices that are multiples of 10 (0, 10, 20...).
            var msg = new MailMessage
            {
                Id = Guid.NewGuid().ToString("N"),
                Subject = "Test Message: " + index,
                Sender = _recipients[index % _recipients.Length],
                To = new[]
                {
                    new MailRecipient("to1@recipient.com", "Test User 1"), new MailRecipient("to2@recipient.com", "Test User 2"),
                    new MailRecipient("to3@recipient.com", "Test User 3"), new MailRecipient("to4@recipient.com", "Test User 4")
                },
                Cc = new[] {new MailRecipient("cc@recipient.com")},
                Bcc = new[] {new MailRecipient("bcc@recipient.com")},
                MessageBody = new MessageBody("plain text", TestUtils.CreateHtmlBody(10)),
                Preview = "This is the message preview that will get displayed in the listview",
                TimeUtc = DateTime.UtcNow.AddDays(-index),
                Read = index % 10 > 0
            };

            // Every third index gets 20 attachments of 2 MiB (2,097,152 bytes); because the next
            // block adds one more for multiples of 4, index 0 or 12 ends up with 21.
            if (index % 3 == 0)
            {
                for (var i = 0; i < 20; i++)
                    msg.Attachments.Add(new TestAttachment(Guid.NewGuid().ToString("N"),
                        "Test Attachment " + index + ".pdf", 1024 * 1024 * 2));
            }

            if (index % 4 == 0)
            {
                msg.Attachments.Add(new TestAttachment(Guid.NewGuid().ToString("N"), "test.switch", 1024 * 1024 * 2));
            }

            return msg;
        }

        public bool HasCachedData()
        {
            return true;
        }

        public Task StartStreamingNotificationsAsync() => Task.CompletedTask;
        public Task StopStreamingNotificationsAsync() => Task.CompletedTask;
        public void Open()
        {

        }

        public void Close()
        {

        }
    }
}
