/*
 * Implements the mailbox contract over Exchange Web Services, with the device's mailbox cache,
 * outbox and durable request store as its offline side. GetFolders builds the top folder list once
 * and keeps it in memory; GetFolder, MarkAs, GetChanges and GetAllFolders all search that list.
 * Sending only saves into the outbox and raises SentMessageAdded, and SyncOutbox later does the
 * server work. Server failures leave through Translate as the app's own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Exchange.WebServices.Data;
using Prism.Events;
using MessageBody = Microsoft.Exchange.WebServices.Data.MessageBody;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// An Exchange mailbox over EWS: folders and messages are cached on the device, changes arrive through
    /// a pull subscription, actions taken offline are queued as durable requests and sent mail waits in the
    /// outbox until the outbox is synchronised.
    /// </summary>
    public class EwsMailbox : IEwsMailbox
    {
        private readonly IEwsCredentialProvider _credentialProvider;
        private readonly IDeviceServices _deviceServices;
        private readonly IExchangeOperations _exchangeOperations;
        private readonly IDurableRequestStore _requestStore;
        private readonly IAnalyticsService _analyticsService;
        private readonly IMailboxFolderFactory _folderFactory;
        /// <summary>
        /// Holds the server subscription: GetChanges subscribes through it and reads its events,
        /// and ClearCache resets it.
        /// </summary>
        private readonly IEwsPullNotifier _pullNotifier;

        /// <summary>
        /// The top folder list in memory, including the Outbox and sent-packages entries. It is
        /// null until the first GetFolders call and again after ClearCache.
        /// </summary>
        private List<IMailboxFolder> _folders;

        public EwsMailbox(IEwsCredentialProvider credentialProvider, IEventAggregator eventAggregator, IDeviceServices services, ILogger logger, IExchangeOperations exchangeOperations, IDurableRequestStore requestStore, IAnalyticsService analyticsService, IMailboxFolderFactory folderFactory, IEwsPullNotifier pullNotifier)
        {
            _credentialProvider = credentialProvider;
            _deviceServices = services;
            _exchangeOperations = exchangeOperations;
            _requestStore = requestStore;
            _analyticsService = analyticsService;
            _folderFactory = folderFactory;
            _pullNotifier = pullNotifier;
            EventAggregator = eventAggregator;
            Logger = logger;
        }

        protected ILogger Logger { get; }

        protected IEventAggregator EventAggregator { get; }

        // The same cache as the folders that the folder factory makes.
        protected IMailboxCache Cache => _deviceServices.Cache.GetMailboxCache(string.Empty);

        /// <summary>
        /// Raised after a message is saved to the outbox and after a retry, but not when saving
        /// fails.
        /// </summary>
        public event EventHandler SentMessageAdded;

        public virtual bool CanSearchMessages => true;

        /// <summary>
        /// A server name becomes the server's EWS address; an https address stays as it is.
        /// </summary>
        public static string PatchUrl(string url) => url.PatchUrl();

        /// <summary>
        /// A null creds argument is passed on to the credential provider as it is.
        /// </summary>
        public Task<ExchangeService> CreateService(Credentials creds = null) => _credentialProvider.GetExchangeService(creds);

        public void SetFolderInitialized(string folderId) => Cache.SetFolderInitialized(folderId);

        public bool IsFolderInitialized(string folderId) => Cache.IsFolderInitialized(folderId);

        /// <summary>
        /// ignoreCache maps straight onto force.
        /// </summary>
        public Task<IEnumerable<IMailboxFolder>> GetRootFolders(bool ignoreCache = false) => GetFolders(ignoreCache);

        /// <summary>
        /// The top folders: from memory, else from the cache, else (or when forced and online) from the server.
        /// </summary>
        public virtual async Task<IEnumerable<IMailboxFolder>> GetFolders(bool force)
        {
            if (_folders != null && !force)
            {
                // The same list instance is returned every time until a forced load or ClearCache
                // replaces it.
                return _folders;
            }

            Logger.GetFolders();

            try
            {
                var cached = (await Cache.GetAllFolders()).ToList();
                List<IMailboxFolder> folders;

                // The cache is used when it holds folders and either the call is not forced or the
                // device is offline. An empty cache, or a forced call while online, downloads.
                if (cached.Any() && (!force || !_deviceServices.Settings.HasInternetConnectivity()))
                {
                    Logger.LogDebug(EventCodes.GetFoldersUsingCache, "Using cached folders.");
                    folders = cached.Select(x => _folderFactory.CreateFolder(x)).ToList();
                }
                else
                {
                    Logger.LogDebug(EventCodes.GetFoldersDownloading, "Downloading folders.");
                    // With an empty cache and no connection, this throws, and Translate turns the
                    // failure into the method's exception.
                    _deviceServices.Settings.ThrowIfOffline();
                    folders = (await _exchangeOperations.GetRootFolderInfo()).Select(x => (IMailboxFolder)_folderFactory.CreateUpdatableFolder(x)).ToList();
                    // Only the server folders are saved; the Outbox and sent-packages entries are
                    // added afterwards and never reach the cache.
                    await Cache.Save(folders);
                }

                folders.Add(new OutboxFolder(Cache.GetOutbox(), this, EventAggregator) { DisplayName = "Outbox" });
                folders.Add(new SentPackagesFolder());
                _folders = folders;

                return folders;
            }
            catch (Exception ex)
            {
                Logger.GetFoldersFailed(ex);
                throw Translate(ex, "Failed to load mailbox folders.");
            }
        }

        public async Task<IMailboxFolder> GetFolder(string folderId)
        {
            // Searches the memory list (loading it first if needed) and can give null, which
            // GetChanges checks for.
            return await (await GetFolders(false)).FindFolderRecursive(x => x.Id == folderId);
        }

        public async Task SendMessage(ISentMailMessage sentMessage)
        {
            Logger.LogInformation(EventCodes.SendMailMessage, "Adding message to the outbox. MessageId:[{0}]", sentMessage.Content.Id);

            try
            {
                // A failed save is logged and rethrown untranslated, and SentMessageAdded is not
                // raised.
                await Cache.GetOutbox().Save(sentMessage);
            }
            catch (Exception ex)
            {
                Logger.LogError(EventCodes.FailedAddingOutboxMessage, ex, "Failed to add message to the outbox. MessageId:[{0}]", sentMessage.Content.Id);
                throw;
            }

            SentMessageAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Takes each message of the outbox through what it still needs (register, send, delete its draft); a
        /// message that fails counts an attempt and stays.
        /// </summary>
        public async Task SyncOutbox(IMailEncryptionService encryptionServices)
        {
            Logger.LogInformation(EventCodes.SyncOutbox, "Synchronising the outbox.");
            var outbox = Cache.GetOutbox();

            // Messages with an error are skipped. ToList takes a snapshot first, because the loop
            // removes or updates outbox entries as it goes.
            foreach (var message in outbox.GetAll().Where(x => !x.HasError).ToList())
            {
                Logger.LogInformation(EventCodes.SyncMessage, "Synchronising message. MessageId:[{0}] State:[{1}]", message.Content.Id, message.State);

                try
                {
                    if (message.NeedsRegistering)
                    {
                        await encryptionServices.RegisterMessage(message.RegistrationInfo, message.Recipients);
                        // Each state flag is set only after its step succeeds, so the state
                        // records how far the message got before a failure.
                        message.State |= SentMailMessageState.Registered;
                    }

                    if (message.NeedsSending)
                    {
                        Logger.LogInformation(EventCodes.SendMessageToExchange, "Sending message. MessageId:[{0}]", message.Content.Id);
                        var email = await ToEwsMessage(message.Content);
                        await email.SendAndSaveCopy();
                        message.State |= SentMailMessageState.Sent;
                    }

                    if (message.NeedsDraftDeleting)
                    {
                        await _exchangeOperations.DeleteMessage(DeleteMode.HardDelete, message.DraftMessageId);
                        message.State |= SentMailMessageState.DraftDelete;
                    }

                    // A message leaves the outbox only after every step it needed has succeeded.
                    outbox.Remove(message);
                }
                catch (Exception ex)
                {
                    Logger.LogError(EventCodes.SyncMessageFailed, ex, "Failed to synchronise message. MessageId:[{0}]", message.Content.Id);
                    // A failure raises the attempt count and saves the message back, and the loop
                    // goes on with the next message.
                    message.Attempt++;
                    await outbox.Update(message);
                }
            }
        }

        public Task<MailRecipient> GetAccountDetails() => _credentialProvider.GetAccountDetails();

        public async Task<IEnumerable<MailRecipient>> SearchContacts(string filter)
        {
            Logger.SearchContacts(filter);

            // Offline, the device's address book answers instead of the server.
            if (!_deviceServices.Settings.HasInternetConnectivity())
            {
                return _deviceServices.Contacts.SearchContacts(filter);
            }

            try
            {
                return await _exchangeOperations.SearchPeople(filter);
            }
            catch (Exception ex)
            {
                Logger.SearchContactsFailed(ex);
                throw Translate(ex, "Failed to search contacts.");
            }
        }

        public virtual Task MarkAsRead(IMailMessage message) => MarkAs(message.Id, true);

        public Task MarkAsUnread(string messageId) => MarkAs(messageId, false);

        /// <summary>
        /// Online the server is told at once (and the folder's unread count taken from it); offline a durable
        /// request is queued. The cached message follows.
        /// </summary>
        private async Task MarkAs(string messageId, bool read)
        {
            Logger.LogInformation(read ? EventCodes.MarkingAsRead : EventCodes.MarkingAsUnread, "Marking message. MessageId:[{0}] Read:[{1}]", messageId, read);

            if (_deviceServices.Settings.HasInternetConnectivity())
            {
                try
                {
                    // If the server call fails, the exception is thrown before the cache or the
                    // event is touched.
                    await _exchangeOperations.MarkAsMessage(read, messageId);
                }
                catch (Exception ex)
                {
                    throw Translate(ex, "Failed to mark message.");
                }
            }
            else
            {
                var tag = read ? "MarkAsRead" : "MarkAsUnread";
                // The tag names the queued request, and the analytics event is named after it,
                // e.g. "QueuedMarkAsReadOperation".
                var result = await _requestStore.AddRequest(new MarkAsOperationData { ItemId = messageId, MarkAsRead = read }, tag);
                await _analyticsService.RaiseEvent("Queued" + tag + "Operation", "RequestId", result.RequestId.ToString());
            }

            // The cached read flag is changed in both the online and the offline path, in the
            // updatable folder that holds the message. If no folder holds it, nothing in the cache
            // changes.
            var folder = await (await GetFolders(false)).FindFolderRecursive(x => x is IUpdatableMailboxFolder && x.ContainsMessage(messageId));
            (folder as IUpdatableMailboxFolder)?.FolderCache.Sync(new[] { new CacheSync(messageId, CacheSyncAction.ReadFlagChange) { IsRead = read } });
            // The unread count is read from the server, so it is only refreshed while online.
            if (folder != null && _deviceServices.Settings.HasInternetConnectivity())
            {
                await UpdateUnreadCount(folder);
            }

            // Published in both paths, even when no folder holding the message was found.
            EventAggregator.GetEvent<MailItemEvent>().Publish(new MailItemEventPayload(messageId, read ? MailItemEventType.Read : MailItemEventType.Unread));
        }

        public void CancelSend(string messageId)
        {
            Logger.LogInformation(EventCodes.CancelingSend, "Cancelling send. MessageId:[{0}]", messageId);
            // Removes the message from the local outbox only; no server call is made.
            Cache.GetOutbox().Remove(messageId);
        }

        /// <summary>
        /// The message is queued again, as a new one is.
        /// </summary>
        public async Task RetryMessage(string messageId)
        {
            Logger.LogInformation(EventCodes.RetrySend, "Retrying send. MessageId:[{0}]", messageId);
            // Clears the error status of the outbox entry, and then signals as SendMessage does.
            await Cache.GetOutbox().ClearErrorStatus(messageId);
            SentMessageAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Saves the message into Drafts; the draft it replaces (messageId) goes.
        /// </summary>
        public async Task SaveToDrafts(IMailMessage message, SendType replyType, string messageId = null)
        {
            Logger.SavingMessageToDrafts(messageId);

            try
            {
                var draft = await ToEwsMessage(message);
                // The new draft is saved before the old one is deleted. If the delete fails, both
                // drafts exist and the error is still thrown.
                await draft.Save(WellKnownFolderName.Drafts);

                if (messageId != null)
                {
                    await _exchangeOperations.DeleteMessage(DeleteMode.HardDelete, messageId);
                }
            }
            catch (Exception ex)
            {
                Logger.SavingMessageToDraftsFailed(ex, messageId);
                throw Translate(ex, "Failed to save message to drafts.");
            }
        }

        public void PruneCache()
        {
            Logger.LogInformation(EventCodes.PurgeCache, "Pruning the cache.");
            // Entries older than 30 days are purged.
            Cache.PurgeCache(TimeSpan.FromDays(30));
        }

        public void ClearCache(bool deleteOutbox)
        {
            Logger.LogInformation(EventCodes.ClearCache, "Clearing the cache. DeleteOutbox:[{0}]", deleteOutbox);
            // Dropping the memory list makes the next GetFolders reload, instead of returning
            // folders from the deleted cache.
            _folders = null;
            _pullNotifier.Reset(true);
            _deviceServices.Cache.DeleteCache(deleteOutbox);
        }

        /// <summary>
        /// No maximum message size is reported.
        /// </summary>
        public Task<long?> MaxMessageSizeAsync() => Task.FromResult<long?>(null);

        public async Task ValidateCredentials(Credentials credsToTest)
        {
            // The null-conditional calls let a null credentials argument still be logged.
            Logger.ValidatingUserCredentials(credsToTest?.Server, credsToTest?.GetUsernamePart(), credsToTest?.GetDomainPart());

            try
            {
                await _credentialProvider.ValidateCredentials(credsToTest);
            }
            catch (Exception ex)
            {
                Logger.FailedValidatingUserCredentials(ex, credsToTest?.Server, credsToTest?.GetUsernamePart(), credsToTest?.GetDomainPart());
                throw Translate(ex, "Failed to validate credentials.");
            }
        }

        /// <summary>
        /// Distribution lists are not expanded; the recipients come back unchanged.
        /// </summary>
        public Task<IEnumerable<MailRecipient>> ExpandDistributionList(IEnumerable<MailRecipient> recipients) => Task.FromResult(recipients);

        /// <summary>
        /// Online the server searches the folder's subjects and bodies; offline (or when the last page came from
        /// there) the folder's cache is searched.
        /// </summary>
        public async Task<MailboxSearchResult> SearchMessages(string searchTerm, IMailboxFolder folder, int offset, int count, bool previousSearchOffline)
        {
            if (previousSearchOffline || !_deviceServices.Settings.HasInternetConnectivity())
            {
                var cached = await folder.SearchMessages(searchTerm, offset, count);
                // OfflineSearch tells the caller to pass previousSearchOffline for the next page,
                // so one search keeps paging from the same source.
                return new MailboxSearchResult { Messages = cached.Messages, HasMoreResults = cached.HasMoreResults, OfflineSearch = true };
            }

            try
            {
                var filter = new SearchFilter.SearchFilterCollection(LogicalOperator.Or,
                    new SearchFilter.ContainsSubstring(ItemSchema.Subject, searchTerm),
                    new SearchFilter.ContainsSubstring(ItemSchema.Body, searchTerm));
                // The view takes count items starting at offset; for example, offset 20 and count
                // 10 give items 20 to 29.
                var result = await _exchangeOperations.FindItems(folder.Id, filter, new ItemView(count, offset) { PropertySet = PropertySets.Preview });

                // Only email items are kept, so a page can hold fewer than count messages.
                return new MailboxSearchResult
                {
                    Messages = result.Items.OfType<EmailMessage>().Select(x => x.ToMailMessage()).ToList(),
                    HasMoreResults = result.MoreAvailable
                };
            }
            catch (Exception ex)
            {
                Logger.LogWarning(EventCodes.EWSSearchFailed, ex, "Failed to search messages. FolderId:[{0}]", folder.Id);
                throw Translate(ex, "Failed to search messages.");
            }
        }

        /// <summary>
        /// Syncs the folders that the server's events name (every cached folder when there was no subscription
        /// yet) and counts the new mail. initializeOnly only subscribes.
        /// </summary>
        public virtual async Task<GetChangesResponse> GetChanges(bool initializeOnly = false, bool shouldSyncFolders = true)
        {
            Logger.LogInformation(EventCodes.SyncStarted, "Getting mailbox changes. InitializeOnly:[{0}] SyncFolders:[{1}]", initializeOnly, shouldSyncFolders);

            try
            {
                _deviceServices.Settings.ThrowIfOffline();

                // On the first call there are no events yet: the mailbox subscribes and, unless
                // initializeOnly is set, syncs every updatable folder, including cached sub
                // folders.
                if (!_pullNotifier.IsSubscribed())
                {
                    await _pullNotifier.Subscribe();

                    if (!initializeOnly)
                    {
                        foreach (var folder in (await GetAllFolders()).Where(x => x is IUpdatableMailboxFolder))
                        {
                            await SyncFolder(folder);
                        }
                    }

                    // No new-mail count is reported for the call that subscribes.
                    return GetChangesResponse.Empty;
                }

                if (initializeOnly)
                {
                    return GetChangesResponse.Empty;
                }

                var notifications = await _pullNotifier.GetEvents();

                foreach (var folderEvents in notifications.FolderSyncEvents)
                {
                    var folder = await GetFolder(folderEvents.FolderId.UniqueId);

                    // A folder that is not in the memory list cannot be synced itself. When folder
                    // events came for it, the top folder list is reloaded from the server so it
                    // appears.
                    if (folder == null)
                    {
                        // an event of the top folders, or of a folder not known yet
                        if (shouldSyncFolders && folderEvents.FolderEvents.Any())
                        {
                            await GetFolders(true);
                        }

                        continue;
                    }

                    // Item events sync the folder's messages; folder events refresh its cached sub
                    // folders.
                    if (folderEvents.ItemEvents.Any())
                    {
                        await SyncFolder(folder);
                    }

                    if (shouldSyncFolders && folderEvents.FolderEvents.Any() && folder is IUpdatableMailboxFolder updatable)
                    {
                        await updatable.UpdateCachedSubFolders();
                    }
                }

                var newMail = notifications.NewMailEvents.ToList();
                // Count is the number of new-mail events, whether or not their items are gateway
                // requests.
                var response = new GetChangesResponse { Count = newMail.Count };

                if (newMail.Any())
                {
                    // Only the item class is fetched for each new mail, which is enough to tell
                    // whether it is a gateway request.
                    var items = await _exchangeOperations.GetItems(newMail.Select(x => x.ItemId), PropertySets.ItemClassOnly);
                    response.HasGatewayRequests = items.Any(x => x.Item.IsGatewayRequest());
                }

                return response;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(EventCodes.SyncError, ex, "Failed to get mailbox changes.");
                throw Translate(ex, "Failed to get mailbox changes.");
            }
        }

        public Task<byte[]> GetUserImage(string email) => Task.FromResult(_deviceServices.Contacts.GetUserImage(email));

        public bool CanComposeEmail() => true;

        public bool DoesOutboundMessageRequireRegistration(string messageId) => Cache.GetOutbox().Get(messageId)?.NeedsRegistering ?? false;

        private async Task SyncFolder(IMailboxFolder folder)
        {
            // The unread count is refreshed for every folder, but its messages are synced only
            // once the folder is initialized.
            await UpdateUnreadCount(folder);
            if (folder.IsInitialized)
            {
                await folder.Sync();
            }
        }

        private async Task UpdateUnreadCount(IMailboxFolder folder) => Cache.UpdateUnreadCount(folder.Id, (await folder.UpdateUnreadCount(_exchangeOperations, Logger)).Value);

        // Every folder, sub folders (as far as they are cached) included.
        private async Task<List<IMailboxFolder>> GetAllFolders()
        {
            var folders = new List<IMailboxFolder>();
            // The predicate always returns false, so the search never stops and visits every
            // folder, collecting each one.
            await (await GetFolders(false)).FindFolderRecursive(x =>
            {
                folders.Add(x);
                return false;
            });

            return folders;
        }

        private async Task<EmailMessage> ToEwsMessage(IMailMessage message)
        {
            // Uses the HTML body when it is non-empty and the plain text otherwise, with an empty
            // string when there is no body at all.
            var email = new EmailMessage(await CreateService())
            {
                Subject = message.Subject,
                Body = string.IsNullOrEmpty(message.MessageBody?.Html)
                    ? new MessageBody(BodyType.Text, message.MessageBody?.PlainText ?? string.Empty)
                    : new MessageBody(BodyType.HTML, message.MessageBody.Html)
            };

            if (!string.IsNullOrEmpty(message.Classification?.Id))
            {
                // A classification id travels as an extended property and is left out when it is
                // empty.
                email.SetExtendedProperty(ExtendedPropertyDefinitions.DraftClassificationHeader, message.Classification.Id);
            }

            foreach (var recipient in message.To.EmptyIfNull())
            {
                email.ToRecipients.Add(recipient.ToEwsAddress());
            }

            foreach (var recipient in message.Cc.EmptyIfNull())
            {
                email.CcRecipients.Add(recipient.ToEwsAddress());
            }

            foreach (var recipient in message.Bcc.EmptyIfNull())
            {
                email.BccRecipients.Add(recipient.ToEwsAddress());
            }

            foreach (var attachment in message.Attachments)
            {
                email.Attachments.AddFileAttachment(attachment.Filename, await attachment.GetContentAsync());
            }

            foreach (var attachment in message.MessageBody?.InlineAttachments ?? new List<IMailAttachment>())
            {
                var inline = email.Attachments.AddFileAttachment(attachment.Filename, await attachment.GetContentAsync());
                inline.IsInline = true;
                // Each inline attachment takes its Id as content id, so cid references in the HTML
                // body find it.
                inline.ContentId = attachment.Id;
            }

            return email;
        }

        /// <summary>
        /// The app's exception for a failed EWS call: a refused login is a credential error, no answer a
        /// connection error, a missing mailbox its own error and the rest a mailbox error.
        /// </summary>
        private static Exception Translate(Exception ex, string message)
        {
            switch (ex)
            {
                // The app's own exceptions pass through unchanged, so an error already translated
                // in a nested call is not wrapped twice.
                case MobileCoreException _:
                    return ex;
                // This case must stay before the general ServiceRequestException case, because a
                // switch takes the first pattern that matches.
                case ServiceRequestException e when ((e.InnerException as WebException)?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized:
                    return new CredentialException(14, "Access to the mailbox is unauthorised.", e.InnerException);
                case ServiceRequestException _:
                case WebException _:
                case TimeoutException _:
                    return new ConnectionException(message, ex);
                // Only this one server error code gets its own exception type; other server errors
                // become a MailboxException.
                case ServiceResponseException e when e.ErrorCode == ServiceError.ErrorNonExistentMailbox:
                    return new MailboxDoesNotExistException("Mailbox does not exist for user", e);
                default:
                    return new MailboxException(message, ex);
            }
        }
    }
}
