/*
 * Represents one Exchange mailbox folder backed by a local folder cache, serving messages and
 * searches from that cache and filling in missing previews or full content from EWS on demand.
 * Deletes and moves go straight to EWS when the device is online. When offline they are queued in
 * the durable request store, and the cache is changed at once. Cache changes made through the add
 * and update paths, and through a notifying sync, are announced as FolderChangeEvent payloads on
 * the event aggregator. Sub-folders come from the mailbox cache when it holds them; otherwise they
 * are fetched from EWS and diffed against the cached folder record before it is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Ews;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Exchange.WebServices.Data;
using Prism.Events;
using Attachment = Microsoft.Exchange.WebServices.Data.Attachment;

namespace Obrabex.Mobile.Ews.Exchange
{
    public class EwsMailboxFolder : IUpdatableMailboxFolder
    {
        private readonly IAnalyticsService _analyticsService;
        private readonly IMailboxCache _cache;
        private readonly IDeviceServices _deviceServices;
        private readonly IDurableRequestStore _durableRequestStore;
        private readonly IEventAggregator _eventAggregator;
        private readonly IExchangeOperations _exchangeOperations;
        private readonly ILogger _logger;
        private readonly IMailboxFolderFactory _folderFactory;
        
        /// <summary>
        /// Backing field for IsExpanded. The constructor never sets it from folderInfo, so it
        /// starts false until the setter is used.
        /// </summary>
        private bool _isExpanded;

        /// <summary>
        /// Replaced wholesale rather than mutated by both sub-folder builders, so a list returned
        /// earlier from GetSubFolders keeps its old contents.
        /// </summary>
        private List<IMailboxFolder> _subFolders = new List<IMailboxFolder>();

        public EwsMailboxFolder(IFolderInfo folderInfo, IEnumerable<IMailboxFolder> subFolders,
            IEventAggregator eventAggregator, IMailboxCache cache,
            IDeviceServices services, ILogger logger,
            IExchangeOperations exchangeOperations,
            IDurableRequestStore durableRequestStore, IAnalyticsService analyticsService, IMailboxFolderFactory folderFactory)
        {
            Id = folderInfo.Id;
            _logger = logger;
            _exchangeOperations = exchangeOperations;
            _eventAggregator = eventAggregator;
            _cache = cache;
            _deviceServices = services;
            _durableRequestStore = durableRequestStore;
            _analyticsService = analyticsService;
            _folderFactory = folderFactory;

            // A null subFolders argument is treated as an empty sequence.
            _subFolders.AddRange(subFolders ?? Array.Empty<EwsMailboxFolder>());
            // Needs Id, which is assigned first; the folder cache is looked up once and kept for
            // the lifetime of the instance.
            FolderCache = _cache.GetFolderCache(Id);
            DisplayName = folderInfo.DisplayName;
            Type = folderInfo.Type;
            UnreadCount = folderInfo.UnreadCount;
            // Either source can set the flag. For example, folderInfo.HasSubFolders false with two
            // supplied sub-folders gives true.
            HasSubFolders = folderInfo.HasSubFolders || (subFolders?.Any() ?? false);
        }

        public IFolderCache FolderCache { get; }

        public MailboxFolderType Type { get; }

        public string Id { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Folders order by the numeric value of their type enum, so every folder of the same type
        /// shares one display order.
        /// </summary>
        public double DisplayOrder => (int) Type;

        public int UnreadCount { get; set; }

        /// <summary>
        /// Counts only what is in the local cache, not the server total, and is recomputed on every
        /// read.
        /// </summary>
        public int TotalCount => FolderCache.TotalRecords();

        public bool IsInitialized => FolderCache.Initialized;

        public bool HasSubFolders { get; set; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Skips the cache write when the value is unchanged.
                if (_isExpanded == value)
                {
                    return;
                }

                _isExpanded = value;
                _cache.SetExpanded(Id, value);
            }
        }

        /// <summary>
        /// Returns whatever list is current after loading. If the folder reports no sub-folders, or
        /// the cache is empty and the call is offline or not forced, that is the list already held.
        /// </summary>
        public async Task<IEnumerable<IMailboxFolder>> GetSubFolders(bool force)
        {
            await LoadSubFolders(force);

            return _subFolders;
        }

        /// <summary>
        /// Reads one page from the cache. When any entry has no loaded content and the device is
        /// online, only those entries are fetched from EWS with the preview property set, patched
        /// into the page and stored as Preview. Otherwise only already-loaded entries are returned.
        /// For example, a page of 20 with 3 unloaded entries, read offline, returns 17 messages
        /// with Succeeded true; if all 20 are unloaded, it returns none with Succeeded false.
        /// </summary>
        public async Task<FolderMessageResult> GetMessages(int start, int count)
        {
            // Materialised as an array so the assignments into items below change the entries this
            // method returns.
            var items = FolderCache.GetRange(start, count).ToArray();
            var messagesRequiringFullContent = items.Where(x => x.LoadedState == CachedState.None).ToList();

            //if there is a message whose content has not been loaded yet
            //then refresh the message
            if (messagesRequiringFullContent.Any() && _deviceServices.Settings.HasInternetConnectivity())
            {
                var cacheSync = new List<IMailMessage>();

                try
                {
                    var itemResult = await _exchangeOperations.GetItems(
                        messagesRequiringFullContent.Select(x => x.Message.Id), PropertySets.Preview);
                    // Responses whose item is not an EmailMessage are left out of the conversion.
                    var responsesToProcess = itemResult.Where(props => TypeIsSupported(props.Item)).ToList();

                    foreach (var props in responsesToProcess)
                    {
                        var message = props.Item.ToMailMessage();

                        // Only non-inline attachments are wrapped; each wrapper is given
                        // FolderCache.
                        foreach (var attachment in props.Item.Attachments.Where(x => x.IsInline == false))
                        {
                            message.Attachments.Add(new EwsMailAttachment(attachment, FolderCache));
                        }

                        if (Type == MailboxFolderType.SentMail)
                        {
                            message.MessageType = MessageType.SentMail;
                        }

                        // Finds the slot in this page with the same id; a result of -1 leaves the
                        // page unchanged but the message is still cached below.
                        var index = items.IndexOf(x => x.Message.Id == message.Id);

                        if (index >= 0)
                        {
                            items[index].Message = message;
                        }

                        cacheSync.Add(message);
                    }

                    if (cacheSync.Count > 0)
                    {
                        // Marks the refreshed messages as Preview, so a later call for the same
                        // page will not fetch them again.
                        FolderCache.Update(cacheSync, CachedState.Preview);
                    }

                    // Each response that was filtered out and still carries an item is handed to
                    // the cache as an Updated sync action for that id.
                    var exceptionResult = itemResult.Except(responsesToProcess);

                    FolderCache.Sync(
                        exceptionResult.Where(props => props.Item != null).Select(props =>
                            new CacheSync(props.Item.Id.ToString(), CacheSyncAction.Updated)));
                }
                catch (Exception ex)
                {
                    // Every failure in this block, including connection failures, is logged and
                    // rethrown as MailboxException.
                    _logger.LogError(EventCodes.FailedDownloadingMessage, ex,
                        "Failed to download a messages from Exchange.  MailboxId:[{0}].", Id);
                    throw new MailboxException("Failed to connect to mailbox", ex);
                }
            }
            //return messages which have already been cached, this will return messages which only have previews on a folders such as sent items
            else
            {
                var result = items.Where(x => x.LoadedState != CachedState.None).Select(x => x.Message).ToList();
                return new FolderMessageResult {Messages = result, Succeeded = result.Any()};
            }

            // Returns every page entry. Entries that were not refreshed keep the message they
            // already had in the cache.
            return new FolderMessageResult
            {
                Messages = items.Select(x=>x.Message), Succeeded = true
            };
        }

        /// <summary>
        /// Chooses between the cache and EWS. A preview request is served from the cache unless the
        /// entry is missing or unloaded. A full request is served from the cache only when the
        /// entry is Full. For example, a cached Preview entry with previewOnly false is downloaded
        /// again with the full property set.
        /// </summary>
        public async Task<IMailMessage> GetMessageContent(string messageId, bool previewOnly = false)
        {
            _logger.LogInformation(EventCodes.GetMessageContent, "Getting message content id:[{0}] preview:[{1}]",
                messageId, previewOnly);

            var cachedMessage = FolderCache.Get(messageId);

            /*if there isn't a cached item then download a copy from exchange
             if there is a cached item but only have a preview
             if there is a a cached item but we actually need the full thing*/
            if (cachedMessage == null ||
                (previewOnly && cachedMessage.LoadedState == CachedState.None) ||
                (!previewOnly && cachedMessage.LoadedState != CachedState.Full))
            {
                _logger.LogDebug(EventCodes.GetMessageContent, "Loading message from Exchange");

                var propertiesRequired = previewOnly ? PropertySets.Preview : PropertySets.Full;

                var item = await _exchangeOperations.GetItem(messageId, propertiesRequired);

                // An item EWS does not return gives null, and the cache is left as it was.
                if (item == null)
                {
                    return null;
                }

                var result = item.ToMailMessage();

                // Preview results only wrap the non-inline attachments. Full results go through
                // the AddAttachments extension, which is awaited.
                if (previewOnly)
                {
                    foreach (var attachment in item.Attachments.Where(x => x.IsInline == false))
                    {
                        result.Attachments.Add(new EwsMailAttachment(attachment, FolderCache));
                    }
                }
                else
                {
                    await result.AddAttachments(item, FolderCache);
                }

                // Records the state that matches the property set requested, so a full download
                // upgrades the entry to Full.
                FolderCache.Update(new[] {result}, previewOnly ? CachedState.Preview : CachedState.Full);

                return result;
            }

            //if we get here then the requirements of the request are less than what we already have cached so just send back
            //what is in the cache
            await Task.Delay(1);
            // Attaches to the cached entry a resolver built from the Exchange operations and this
            // folder's cache before handing out the message.
            cachedMessage.SetResolver(new EwsAttachmentResolver(_exchangeOperations, FolderCache));

            return cachedMessage.Message;
        }

        /// <summary>
        /// Searches only the local cache and makes no network call, so the returned task is already
        /// complete.
        /// </summary>
        public Task<FolderSearchResult> SearchMessages(string searchTerm, int offset, int count)
        {
            var result = FolderCache.Search(searchTerm, offset, count, true);

            return Task.FromResult(new FolderSearchResult
            {
                Messages = result.Messages.Select(x => x.Message), HasMoreResults = result.HasMoreResults
            });
        }

        /// <summary>
        /// Pulls all changes since the stored sync state, applies them to the cache and only then
        /// saves the new state. If applying fails, the state is not advanced and the same changes
        /// are requested again on the next sync.
        /// </summary>
        public async Task Sync(bool notify = true)
        {
            _logger.LogInformation(EventCodes.SyncFolder, "Synchronising folder changes. Folder:[{0}]", DisplayName);

            // The string argument selects the private paged overload, which throws when the device
            // is offline.
            var pendingSync = await Sync(FolderCache.SyncState);
            FolderCache.Sync(pendingSync.Items);
            FolderCache.SyncState = pendingSync.SyncState;

            // An event is published only when there were changes and notify is true; each change
            // becomes one ItemChangeMessage.
            if (pendingSync.Items.Any() & notify)
            {
                var folderEventPayload = new FolderChangeEventPayload(Id);
                folderEventPayload.Changes.AddRange(
                    pendingSync.Items.Select(x => ItemChangeMessage.Create(x)));

                _eventAggregator.GetEvent<FolderChangeEvent>().Publish(folderEventPayload);
            }
        }

        /// <summary>
        /// Messages added through this public path are always recorded as fully loaded.
        /// </summary>
        public async Task AddMessage(IMailMessage message)
        {
            await AddMessage(message, CachedState.Full);
        }

        /// <summary>
        /// Lets an offline move keep the source's loaded state. The cache add finishes before the
        /// Add event is published, so subscribers can read the message from the cache.
        /// </summary>
        private async Task AddMessage(IMailMessage message, CachedState loadedState)
        {
            await FolderCache.Add(message, loadedState);
            var folderEventPayload = new FolderChangeEventPayload(Id);
            folderEventPayload.Changes.Add(new ItemChangeMessage(message.Id, FolderChangeEventType.Add, message.TimeUtc));
            _eventAggregator.GetEvent<FolderChangeEvent>().Publish(folderEventPayload);
        }

        /// <summary>
        /// Checks the local cache only.
        /// </summary>
        public bool ContainsMessage(string messageId)
        {
            return FolderCache.Get(messageId) != null;
        }

        /// <summary>
        /// Hard-deletes inside the Deleted folder and moves to Deleted Items everywhere else.
        /// Online, the server delete runs first and the cached copy is removed after it. Offline,
        /// the delete is queued and the cached copy is removed at once. No FolderChangeEvent is
        /// published on either path.
        /// </summary>
        public async Task RemoveMessage(string messageId)
        {
            var deleteMode = DeleteMode.MoveToDeletedItems;

            if (Type == MailboxFolderType.Deleted)
            {
                deleteMode = DeleteMode.HardDelete;
            }

            _logger.DeletingMessage(messageId, deleteMode.ToString());

            if (_deviceServices.Settings.HasInternetConnectivity())
            {
                try
                {
                    await _exchangeOperations.DeleteMessage(deleteMode, messageId);
                    DeleteItemFromCache(messageId);
                }
                catch (ServiceResponseException ex)
                {
                    // An item that no longer exists on the server counts as deleted, so the cached
                    // copy is still removed; any other response error propagates unchanged.
                    if (ex.ErrorCode != ServiceError.ErrorItemNotFound)
                        throw;
                    DeleteItemFromCache(messageId);
                }
                catch (ServiceRequestException e) when (e.InnerException is WebException exc)
                {
                    // A 401 response becomes CredentialException; any other web failure becomes
                    // ConnectionException.
                    if ((exc.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new CredentialException(14, "Access to the mailbox is unauthorised.",
                            exc);
                    }

                    throw new ConnectionException("Failed to delete message. Couldn't connect to EWS.", e);
                }
                catch (Exception e) when (!(e is ConnectionException))
                {
                    _logger.DeletingMessageFailed(e, messageId, "none");
                    throw;
                }
            }
            else
            {
                // The queued request carries the id and the internal form of the chosen delete
                // mode.
                var result = await _durableRequestStore.AddRequest(new DeleteOperationData
                {
                    ItemId = messageId, DeleteMode = deleteMode.ToInternal()
                }, "Delete");
                await _analyticsService.RaiseEvent("QueuedDeleteOperation", "RequestId", result.RequestId.ToString());
                DeleteItemFromCache(messageId);
            }
        }

        /// <summary>
        /// Stores the message as Full and announces an Update change carrying the message time.
        /// </summary>
        public void UpdateMessage(IMailMessage message)
        {
            FolderCache.Update(new[] {message}, CachedState.Full);
            var folderEventPayload = new FolderChangeEventPayload(Id);
            folderEventPayload.Changes.Add(new ItemChangeMessage(message.Id, FolderChangeEventType.Update, message.TimeUtc));
            _eventAggregator.GetEvent<FolderChangeEvent>().Publish(folderEventPayload);
        }

        /// <summary>
        /// The cached entry is read before anything else, because both branches reuse its message
        /// and loaded state.
        /// </summary>
        public async Task MoveMessage(string messageId, IMailboxFolder destinationFolder)
        {
            var cached = FolderCache.Get(messageId);

            if (_deviceServices.Settings.HasInternetConnectivity())
            {
                try
                {
                    // The entry leaves the cache before the server call; the catch block puts it
                    // back with its previous loaded state.
                    FolderCache.Remove(messageId);
                    await _exchangeOperations.MoveMessage(messageId, destinationFolder.Id);
                }
                catch (Exception ex)
                {
                    await FolderCache.Add(cached.Message, cached.LoadedState);
                    _logger.MovingMessageFailed(ex, messageId, destinationFolder.DisplayName);

                    // Only a 401 inside a ServiceRequestException becomes CredentialException;
                    // every other failure, of any type, becomes ConnectionException.
                    if (ex is ServiceRequestException)
                    {
                        if (ex.InnerException is WebException wex)
                        {
                            if ((wex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw new CredentialException(14, "Access to the mailbox is unauthorised.",
                                    wex);
                            }
                        }
                    }

                    throw new ConnectionException("Failed to move message. Couldn't connect to EWS.", ex);
                }
            }
            else
            {
                // A destination of this class keeps the source's loaded state; any other folder
                // type goes through the public AddMessage, which records Full.
                if (destinationFolder is EwsMailboxFolder ewsDestination)
                {
                    await ewsDestination.AddMessage(cached.Message, cached.LoadedState);
                }
                else
                {
                    await destinationFolder.AddMessage(cached.Message);
                }
                // The destination receives the message before the move is queued and the source
                // copy is removed.
                var result = await _durableRequestStore.AddRequest(new MoveOperationData(messageId, destinationFolder.Id), "Move");
                await _analyticsService.RaiseEvent("QueuedMoveOperation", "RequestId", result.RequestId.ToString());
                DeleteItemFromCache(messageId);
            }
        }

        /// <summary>
        /// Does nothing when HasSubFolders is false; errors from building the list are translated
        /// below.
        /// </summary>
        public async Task LoadSubFolders(bool force)
        {
            try
            {
                if (!HasSubFolders)
                {
                    return;
                }

                _logger.GetFolders();
                _logger.LogDebug(EventCodes.GetFoldersDownloading, "Downloading sub folders.");
                
                await BuildSubFolders(force);
            }
            catch (ServiceRequestException e) when (e.InnerException is WebException exc)
            {
                // A 401 becomes CredentialException, and any other web failure becomes
                // ConnectionException.
                if ((exc.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new CredentialException(14, "Access to the mailbox is unauthorised.",
                        exc);
                }
                
                throw new ConnectionException(
                    "Failed to load mailbox folders. Couldn't contact EWS.", e);
            }
            catch (ServiceResponseException e)
            {
                // Only ErrorNonExistentMailbox is translated; other response errors are rethrown
                // unchanged and are not caught by the general handler.
                switch (e.ErrorCode)
                {
                    case ServiceError.ErrorNonExistentMailbox:
                        throw new MailboxDoesNotExistException(
                            "Mailbox does not exist for user",
                            e);
                    default:
                        throw;
                }
            }
            catch (Exception ex)
            {
                // Any remaining failure is logged and wrapped in MailboxException.
                _logger.GetFoldersFailed(ex);
                throw new MailboxException("Failed to retrieve folders", ex);
            }
        }


        /// <summary>
        /// Cached sub-folders win even when force is true. EWS is queried only when the cache holds
        /// none, the device is online and force is set; otherwise _subFolders is left as it is.
        /// </summary>
        private async Task BuildSubFolders(bool force)
        {
            var cachedFolder = _cache.GetFolderWithSubFolders(Id);

            if (cachedFolder != null && cachedFolder.SubFolders.Any())
            {
                _subFolders = BuildSubFolders(cachedFolder);
            }
            else if (_deviceServices.Settings.HasInternetConnectivity() && force)
            {
                await UpdateCachedSubFolders();
            }
        }
        
        /// <summary>
        /// Fetches the child folder infos and builds folder objects through the factory. It
        /// rewrites the cached record only when the child set or this folder's own properties have
        /// changed, or adds this folder to the cache when it has no record. _subFolders is replaced
        /// with the fresh list in every case.
        /// </summary>
        public async Task UpdateCachedSubFolders(IFolderInfo folderInfo = null)
        {
            var subFolders = new List<IMailboxFolder>();
            var folders = (await _exchangeOperations.GetSubFolderInfo(Id)).ToList();

            foreach (var folder in folders)
            {
                subFolders.Add(_folderFactory.CreateUpdatableFolder(folder));
            }

            var cachedFolder = _cache.GetFolderWithSubFolders(Id);

            if (cachedFolder != null)
            {
                // Own-property comparison runs only when folderInfo is supplied; the child diff
                // always runs.
                if (SubFolderUpdateRequired(cachedFolder.SubFolders, folders) ||
                    (folderInfo != null && PropertiesUpdateRequired(folderInfo, cachedFolder)))
                {
                    if (folderInfo != null)
                    {
                        UpdateCachedProperties(cachedFolder, folderInfo);
                    }
                    
                    if (SubFolderUpdateRequired(cachedFolder.SubFolders, folders))
                    {
                        // The new cached children start with empty child lists and take their
                        // values from the freshly built folder objects.
                        cachedFolder.SubFolders = subFolders.Select(mailboxFolder =>
                            new CachedMailboxFolder(mailboxFolder.Id, mailboxFolder.DisplayName,
                                new List<CachedMailboxFolder>(), mailboxFolder.UnreadCount, mailboxFolder.Type,
                                mailboxFolder.HasSubFolders, mailboxFolder.IsExpanded));
                    }

                    _cache.UpdateFolder(cachedFolder);
                }
            }
            else
            {
                await _cache.AddFolder(this, false);
            }

            _subFolders = subFolders;
        }

        /// <summary>
        /// True when any one of four fields differs: unread count, display name, type or the
        /// sub-folder flag.
        /// </summary>
        private static bool PropertiesUpdateRequired(IFolderInfo folder, CachedMailboxFolder cachedSubFolder)
        {
            return folder.UnreadCount != cachedSubFolder.UnreadCount ||
                   folder.DisplayName != cachedSubFolder.DisplayName ||
                   folder.Type != cachedSubFolder.Type ||
                   folder.HasSubFolders != cachedSubFolder.HasSubFolders;
        }

        /// <summary>
        /// Three checks in order: a different count, then any cached id missing from the server
        /// list, then any matching pair with differing properties. For example, cached [A, B]
        /// against server [A, C] has equal counts but B is missing, so the result is true.
        /// </summary>
        private bool SubFolderUpdateRequired(IEnumerable<CachedMailboxFolder> cachedSubFolders,
            List<IFolderInfo> updatedSubFolders)
        {
            var updatedSubFoldersList = updatedSubFolders.ToList();
            var cachedFolders = cachedSubFolders.ToList();
            
            if (cachedFolders.Count != updatedSubFoldersList.Count)
            {
                return true;
            }
            
            if (cachedFolders.Select(folder => folder.Id).Except(
                updatedSubFoldersList.Select(folder => folder.Id)).Any())
            {
                return true;
            }

            foreach (var updatedSubFolder in updatedSubFoldersList)
            {
                var cachedSubFolder = cachedFolders.FirstOrDefault(folder => folder.Id == updatedSubFolder.Id);
                
                if (cachedSubFolder != null && PropertiesUpdateRequired(updatedSubFolder, cachedSubFolder))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies only the sub-folder flag, display name and unread count onto the cached record;
        /// the caller then saves it.
        /// </summary>
        private void UpdateCachedProperties(CachedMailboxFolder cachedFolder, IFolderInfo updatedFolder)
        {
            //update cached folder
            cachedFolder.HasSubFolders = updatedFolder.HasSubFolders;
            cachedFolder.DisplayName = updatedFolder.DisplayName;
            cachedFolder.UnreadCount = updatedFolder.UnreadCount;
        }

        /// <summary>
        /// Removing an id that is not cached is a no-op.
        /// </summary>
        private void DeleteItemFromCache(string messageId)
        {
            if (FolderCache.Get(messageId) == null)
            {
                return;
            }

            FolderCache.Remove(messageId);
        }

        /// <summary>
        /// Pages through EWS changes with an id-only property set plus DateTimeReceived. Each page
        /// is fed the state returned by the previous one until the server reports no more changes.
        /// Create changes for non-EmailMessage items are dropped, while updates and deletes are
        /// kept whatever the item type.
        /// </summary>
        private async Task<FolderSyncResult> Sync(string syncState, int pageSize = 256)
        {
            _logger.LogDebug(EventCodes.PerformExchangeSync,"Initializing Folder. id:[{0}].", Id);
            // Checked outside the try block, so the offline exception reaches the caller
            // unwrapped.
            _deviceServices.Settings.ThrowIfOffline();

            try
            {
                //build change list
                var items = new List<CacheSync>();
                var properties = new PropertySet(BasePropertySet.IdOnly) { ItemSchema.DateTimeReceived };
                ChangeCollection<ItemChange> changes;

                do
                {
                    changes =
                        await _exchangeOperations.SyncFolderItems(Id, properties, pageSize, 30, SyncFolderItemsScope.NormalItems, syncState);
                    
                    _logger.LogDebug(EventCodes.PerformExchangeSync, "Adding changes to update list. Changes:[{0}].", changes.Count);
                    items.AddRange(changes.Where(props => props.ChangeType != ChangeType.Create || TypeIsSupported(props.Item)).Select(x => x.ToCacheSync()));

                    // Carries the state forward page by page. For example, 600 pending changes
                    // with a page size of 256 take three calls if the server fills each page: 256,
                    // 256 and then 88.
                    syncState = changes.SyncState;
                } while (changes.MoreChangesAvailable);

                _logger.LogDebug(EventCodes.PerformExchangeSync,
                    "Exchange Sync compeleted. Updates:[{0}].",
                    items.Count);
                return new FolderSyncResult(items, syncState);
            }
            //Handle an unauthorised response when connecting to exchange by throwing a credentials exception. This allows users
            //to change their password in the app and continue using it.
            catch (ServiceRequestException e) when (e.InnerException is WebException exc)
            {
                _logger.LogWarning(EventCodes.MailboxInitializeFailed, e,
                    "Mailbox sync failed. Unable to connect to Exchange server");

                if ((exc.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new CredentialException(14, "Access to the mailbox is unauthorised.",
                        exc);
                }

                throw new ConnectionException("Failed to sync folder", e);
            }
            catch (ServiceResponseException e) when (e.ErrorCode == ServiceError.ErrorSyncFolderNotFound)
            {
                _logger.LogWarning(EventCodes.MailboxInitializeFailed, e, "Mailbox sync failed. Folder not found.");
                throw new NotFoundException("The folder to sync was not found on the server. It may have been permanently deleted.");
            }
            catch (ServiceResponseException e) when (e.ErrorCode == ServiceError.ErrorServerBusy)
            {
                // A busy server is logged and rethrown unchanged.
                _logger.LogWarning(EventCodes.MailboxInitializeFailed, e, "Mailbox sync failed. Server busy.");
                throw;
            }
            catch (Exception ex)
            {
                // In the EWS managed API, ServiceResponseException derives from
                // ServiceRemoteException, so response errors not matched above also become
                // ConnectionException here.
                if (ex is WebException || ex is ServiceRemoteException || ex is TimeoutException)
                {
                    _logger.LogWarning(EventCodes.MailboxInitializeFailed, ex,
                        "Mailbox sync failed unable to connect to Exchange server");
                    throw new ConnectionException("Failed to sync folder", ex);
                }

                throw;
            }
        }

        /// <summary>
        /// Only EmailMessage items, including derived types, are supported; a null item gives
        /// false.
        /// </summary>
        private static bool TypeIsSupported(Item item)
        {
            return item is EmailMessage;
        }

        /// <summary>
        /// Static mapper from an EWS Folder onto a mailbox folder. The sub-folder flag changes only
        /// if ChildFolderCount was loaded. For folders other than Drafts, the unread count is set
        /// from UnreadCount when it was loaded and to 0 otherwise.
        /// </summary>
        public static void MapFolderProperties(IMailboxFolder mailboxFolder, Folder folder)
        {
            Collection<PropertyDefinitionBase> loadedProperties = folder.GetLoadedPropertyDefinitions();

            if (loadedProperties.Contains(FolderSchema.ChildFolderCount))
            {
                mailboxFolder.HasSubFolders = folder.ChildFolderCount > 0;
            }

            if (mailboxFolder.Type == MailboxFolderType.Drafts)
            {
                // draft folder shows the total count rather than the unread count of the folder.
                mailboxFolder.UnreadCount = folder.TotalCount;
            }
            else if (loadedProperties.Contains(FolderSchema.UnreadCount))
            {
                mailboxFolder.UnreadCount = folder.UnreadCount;
            }
            else
            {
                mailboxFolder.UnreadCount = 0;
            }
        }

        /// <summary>
        /// Creates children directly rather than through the factory, sharing this folder's
        /// services, each with an empty child list. Expansion state and the sub-folder flag are
        /// restored from the cached record; the IsExpanded setter writes to the cache only when the
        /// cached value is true.
        /// </summary>
        private List<IMailboxFolder> BuildSubFolders(CachedMailboxFolder folder)
        {
            var folders = new List<IMailboxFolder>();

            if (folder.SubFolders.Any())
            {
                folders.AddRange(folder.SubFolders.Select(mailboxFolder => new EwsMailboxFolder(
                    mailboxFolder,
                    new List<IMailboxFolder>(0),
                    _eventAggregator,
                    _cache,
                    _deviceServices,
                    _logger,
                    _exchangeOperations,
                    _durableRequestStore,
                    _analyticsService,
                    _folderFactory)
                {
                    IsExpanded = mailboxFolder.IsExpanded, HasSubFolders = mailboxFolder.HasSubFolders
                }));
            }

            return folders;
        }
    }
}
