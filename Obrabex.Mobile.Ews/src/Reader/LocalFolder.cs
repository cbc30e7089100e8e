/*
 * Implements a mailbox folder stored entirely on the device: every read and write goes through the
 * folder cache obtained for the folder id. AddMessage stores a message with its attachment bytes
 * and then publishes a change event, and UpdateMessage rewrites a message and publishes an update.
 * GetMessageContent attaches a cache-backed resolver so the stored attachments can be read back.
 * Sync, MoveMessage and subfolder listing do nothing.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Ews.Reader
{
    public class LocalFolder : IMailboxFolder
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IFolderCache _folderCache;
        private readonly ILogger _logger;
        /// <summary>
        /// Last record count read successfully. It is returned again when the cache throws, and it
        /// is 0 if no read has ever succeeded.
        /// </summary>
        private int _totalCount;

        public LocalFolder(string id, string displayName, MailboxFolderType type, IMailboxCache cacheProvider, IEventAggregator eventAggregator, ILogger logger)
        {
            Id = id;
            DisplayName = displayName;
            Type = type;
            // The cache is looked up by folder id, so folders recreated with the same id reach the
            // data stored under that id.
            _folderCache = cacheProvider.GetFolderCache(id);
            _eventAggregator = eventAggregator;
            _logger = logger;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public double DisplayOrder => (int)Type;
        public bool HasSubFolders { get; set; }
        public bool IsExpanded { get; set; }
        public MailboxFolderType Type { get; }
        public int UnreadCount { get; set; }

        public int TotalCount
        {
            get
            {
                try
                {
                    _totalCount = _folderCache.TotalRecords();
                }
                catch (Exception ex)
                {
                    _logger.LogError(EventCodes.FolderCacheAccessError, ex, "Unable to retrieve record count from folder cache");
                }

                return _totalCount;
            }
        }

        public async Task<IEnumerable<IMailboxFolder>> GetSubFolders(bool force)
        {
            return new IMailboxFolder[] { };
        }

        public async Task<FolderMessageResult> GetMessages(int start, int count)
        {
            // The Select is deferred, so cached entries are mapped to messages only when the
            // result is enumerated.
            return new FolderMessageResult
            {
                Messages = await Task.FromResult(_folderCache.GetRange(start, count).Select(x => x.Message))
            };
        }

        public async Task AddMessage(IMailMessage message)
        {
            // A message already in the cache is skipped entirely: no attachments are rewritten and
            // no Added event is raised for it.
            if (_folderCache.Contains(message.Id))
            {
                return;
            }

            await _folderCache.Add(message, CachedState.Downloaded);

            // Attachment bytes are fetched and written one at a time under each attachment's Id,
            // where the cached resolver set in GetMessageContent looks them up.
            foreach (var attachment in message.Attachments)
            {
                _folderCache.WriteAttachmentData(attachment.Id, await attachment.GetContentAsync());
            }

            var events = new FolderChangeEventPayload(Id);
            events.Changes.Add(new ItemChangeMessage(message.Id, FolderChangeEventType.Added, message.TimeUtc));

            // Published only after the message and every attachment are stored, so subscribers
            // reacting to the Added change can read the full message from the cache.
            _eventAggregator.GetEvent<FolderChangeEvent>().Publish(events);
        }

        public Task MoveMessage(string messageId, IMailboxFolder destinationFolder)
        {
            return Task.CompletedTask;
        }

        public void UpdateMessage(IMailMessage message)
        {
            // Stores the message as Downloaded whether or not it was cached before, then signals
            // an Updated change.
            _folderCache.Update(new[] { message }, CachedState.Downloaded);

            var events = new FolderChangeEventPayload(Id);
            events.Changes.Add(new ItemChangeMessage(message.Id, FolderChangeEventType.Updated, message.TimeUtc));
            _eventAggregator.GetEvent<FolderChangeEvent>().Publish(events);
        }

        public Task Sync(bool notify = true)
        {
            return Task.CompletedTask;
        }

        public bool ContainsMessage(string messageId)
        {
            return _folderCache.Get(messageId) != null;
        }

        public Task RemoveMessage(string messageId)
        {
            // Removal publishes no change event, unlike adding or updating.
            if (_folderCache.Get(messageId) != null)
            {
                _folderCache.Remove(messageId);
            }

            return Task.CompletedTask;
        }

        public Task<IMailMessage> GetMessageContent(string messageId, bool previewOnly = false)
        {
            var cachedMessage = _folderCache.Get(messageId);
            if (cachedMessage == null)
            {
                return Task.FromResult<IMailMessage>(null);
            }

            // The resolver reads attachment bytes from this folder's cache, matching what
            // AddMessage wrote.
            cachedMessage.SetResolver(new CachedAttachmentResolver(_folderCache));
            return Task.FromResult(cachedMessage.Message);
        }

        public Task<FolderSearchResult> SearchMessages(string searchTerm, int offset, int count)
        {
            var results = _folderCache.Search(searchTerm, offset, count, false);

            return Task.FromResult(new FolderSearchResult()
            {
                Messages = results.Messages.Select(x => x.Message),
                HasMoreResults = results.HasMoreResults
            });
        }

        public bool IsInitialized => true;
    }
}
