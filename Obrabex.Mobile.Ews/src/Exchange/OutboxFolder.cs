/*
 * Presents the local outbox as a mail folder, so unsent messages can be listed, searched and
 * opened through the same IMailboxFolder calls as server folders. Paging, search and lookup read
 * the IOutbox contents on each call and keep no cache of their own. Each message handed out is
 * first marked as an outbox message carrying its error state. Sync, AddMessage and UpdateMessage
 * do nothing, MoveMessage throws, and RemoveMessage goes straight to the outbox. The constructor
 * takes over the outbox's change callback and turns every outbox event into a FolderChangeEvent
 * keyed by the outbox folder id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Prism.Events;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// The messages waiting in the local outbox to be sent. Changes of the outbox are published as folder changes.
    /// </summary>
    public class OutboxFolder : IMailboxFolder
    {
        private readonly IOutbox _outbox;
        private readonly IEventAggregator _eventAggregator;

        public OutboxFolder(IOutbox outbox, IMailbox mailbox, IEventAggregator eventAggregator)
        {
            _outbox = outbox;
            _eventAggregator = eventAggregator;
            Mailbox = mailbox;
            // ChangeHandler is a single settable slot rather than an event, so of several folders
            // built over one outbox, only the last one's OnOutboxChanged runs.
            _outbox.ChangeHandler = OnOutboxChanged;
        }

        public string Id => Constants.Outbox;
        public string DisplayName { get; set; }
        public MailboxFolderType Type => MailboxFolderType.Outbox;
        public IMailbox Mailbox { get; }
        public int UnreadCount { get; set; }
        /// <summary>
        /// Counted by enumerating the whole outbox on every read.
        /// </summary>
        public int TotalCount => _outbox.GetAll().Count();
        public bool HasSubFolders { get; set; }
        public bool IsExpanded { get; set; }
        public bool IsInitialized => true;
        public double DisplayOrder => (int)Type;

        public Task<IEnumerable<IMailboxFolder>> GetSubFolders(bool ignoreCache = false) => Task.FromResult(Enumerable.Empty<IMailboxFolder>());

        public Task<FolderMessageResult> GetMessages(int start, int count)
        {
            // Paging follows GetAll's order: start 20 and count 10 give the 21st to 30th messages,
            // or fewer near the end.
            var messages = _outbox.GetAll().Skip(start).Take(count).Select(ToOutboxMessage);

            return Task.FromResult(new FolderMessageResult { Messages = messages.ToList() });
        }

        public Task<IMailMessage> GetMessageContent(string messageId, bool previewOnly = false)
        {
            var message = _outbox.Get(messageId);
            return Task.FromResult(message == null ? null : ToOutboxMessage(message));
        }

        // The message as the outbox lists it: with its error state, as an outbox message.
        private static IMailMessage ToOutboxMessage(ISentMailMessage message)
        {
            // Sets the flags on the Content object the outbox returned and then hands out that
            // same object.
            message.Content.HasError = message.HasError;
            message.Content.MessageType = MessageType.Outbox;
            return message.Content;
        }

        public Task<FolderSearchResult> SearchMessages(string searchTerm, int offset, int count)
        {
            var messages = _outbox.GetAll().Select(x => x.Content)
                .Where(x => x.Subject?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ?? false).ToList();

            return Task.FromResult(new FolderSearchResult
            {
                Messages = messages.Skip(offset).Take(count), HasMoreResults = messages.Count > offset + count
            });
        }

        public Task Sync(bool notify = true) => Task.CompletedTask;

        public Task AddMessage(IMailMessage message) => Task.CompletedTask;

        public bool ContainsMessage(string messageId) => _outbox.Get(messageId) != null;

        public Task RemoveMessage(string messageId)
        {
            _outbox.Remove(messageId);
            return Task.CompletedTask;
        }

        public void UpdateMessage(IMailMessage message)
        {
        }

        public Task MoveMessage(string messageId, IMailboxFolder destinationFolder) => throw new NotSupportedException();

        private void OnOutboxChanged(MailboxEvent mailboxEvent)
        {
            var payload = new FolderChangeEventPayload(Id);
            payload.Changes.Add(new ItemChangeMessage(mailboxEvent.Message.Id, mailboxEvent.Type, mailboxEvent.Message.TimeUtc));
            _eventAggregator.GetEvent<FolderChangeEvent>().Publish(payload);
        }
    }
}
