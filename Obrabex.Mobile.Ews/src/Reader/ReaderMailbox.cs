/*
 * Runs a local-only mailbox under the fixed id Reader, whose Recent and Sent Packages folders live
 * in the device cache. Sending can first register the message with the encryption service, then
 * hands the content to the device's email composer instead of delivering it. Marking a message as
 * read copies it into Recent. Most other mailbox operations either complete without doing anything
 * or throw NotSupportedException.
 */
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Ews.Reader
{
    public class ReaderMailbox : IMailbox
    {
        private readonly IDeviceServices _deviceServices;
        private readonly IMailEncryptionService _encryptionService;
        private readonly IEventAggregator _eventAggregator;
        private readonly string _id;
        private readonly ILogger _logger;

        public ReaderMailbox(IDeviceServices deviceServices, IEventAggregator eventAggregator, IMailEncryptionService encryptionService, ILogger logger)
        {
            _deviceServices = deviceServices;
            _eventAggregator = eventAggregator;
            _encryptionService = encryptionService;
            _logger = logger;
            _id = "Reader";
        }

        /// <summary>
        /// Resolved on each access from the device cache service, so every folder built by
        /// GetFolders reads the cache for the Reader id.
        /// </summary>
        public IMailboxCache Cache => _deviceServices.Cache.GetMailboxCache(_id);

        public event EventHandler SentMessageAdded;

        public async Task<IEnumerable<IMailboxFolder>> GetRootFolders(bool force)
        {
            return await GetFolders(force);
        }

        /// <summary>
        /// New folder objects are built on each call, but their messages persist in the cache, so
        /// callers need not keep the returned instances.
        /// </summary>
        public async Task<IEnumerable<IMailboxFolder>> GetFolders(bool force)
        {
            await Task.Delay(5); //this allows the activity indicator to display, given we're generating data locally
            var recent = new LocalFolder("recent", "Recent", MailboxFolderType.Recent, Cache, _eventAggregator, _logger);
            var sent = new LocalFolder("sent", "Sent Packages", MailboxFolderType.Sent, Cache, _eventAggregator, _logger);

            return new List<IMailboxFolder>
            {
                recent,
                sent
            };
        }

        public async Task<IMailboxFolder> GetFolder(string folderId)
        {
            return (await GetFolders(false)).FirstOrDefault(f => f.Id == folderId);
        }

        public async Task SendMessage(ISentMailMessage sentMessage)
        {
            // The Registered flag is OR-ed in only after RegisterMessage completes. If
            // registration throws, the state is unchanged and the compose step is never reached.
            if (sentMessage.NeedsRegistering)
            {
                await _encryptionService.RegisterMessage(sentMessage.RegistrationInfo, sentMessage.Recipients);
                sentMessage.State |= SentMailMessageState.Registered;
            }

            // The content is handed to the device compose screen; this mailbox does no delivery
            // itself.
            await _deviceServices.DeviceInteraction.ComposeEmail(sentMessage.Content);
        }

        public Task SyncOutbox(IMailEncryptionService encryptionServices)
        {
            return Task.CompletedTask;
        }

        public async Task<MailRecipient> GetAccountDetails()
        {
            try
            {
                // Account details come from the stored Exchange credentials, and only the email
                // address is used to build the recipient.
                var credentials = await _deviceServices.Credentials.GetCredentials(CredentialType.Exchange);

                return new MailRecipient(credentials.Email);
            }
            catch (Exception e)
            {
                // Failures are logged under the Reader label and rethrown, so callers still see
                // the original exception.
                _logger.FailedGettingAccountDetails(e, "Reader");
                throw;
            }
        }

        public Task<IEnumerable<MailRecipient>> SearchContacts(string filter)
        {
            return Task.FromResult(_deviceServices.Contacts.SearchContacts(filter));
        }

        public async Task MarkAsRead(IMailMessage message)
        {
            // AddMessage ignores a message already in Recent, so marking the same message as read
            // twice stores it once.
            var recent = (await GetFolders(false)).FirstOrDefault(x => x.Id == "recent");
            await recent.AddMessage(message);
        }

        public async Task MarkAsUnread(string messageId)
        {
            // Unread state is not tracked; the call completes at once.
            await Task.CompletedTask;
        }

        public void CancelSend(string messageId)
        {
            throw new NotSupportedException();
        }

        public Task RetryMessage(string messageId)
        {
            throw new NotSupportedException();
        }

        public Task SaveToDrafts(IMailMessage message, SendType replyType, string messageId = null)
        {
            return Task.CompletedTask;
        }

        public void PruneCache()
        {
            // Passes a 30-day window to the mailbox cache's PurgeCache.
            Cache.PurgeCache(TimeSpan.FromDays(30));
        }

        public Task<long?> MaxMessageSizeAsync() => Task.FromResult<long?>(null);

        public Task ValidateCredentials(Credentials credsToTest)
        {
            return Task.CompletedTask;
        }

        public async Task<IEnumerable<MailRecipient>> ExpandDistributionList(IEnumerable<MailRecipient> recipients)
        {
            // Recipients come back unchanged; no list expansion happens here.
            return recipients;
        }

        public bool CanSearchMessages => true;

        public Task<MailboxSearchResult> SearchMessages(string searchTerm, IMailboxFolder folder, int offset, int count, bool previousSearchOffline)
        {
            // Searching goes through each folder's SearchMessages instead; this mailbox-level call
            // always throws.
            throw new NotImplementedException("Reader mailbox doesn't support searching, search is only available at folder level");
        }

        public Task<GetChangesResponse> GetChanges(
            bool initializeOnly = false, bool shouldSyncFolders = true)
        {
            return Task.FromResult(GetChangesResponse.Empty);
        }

        public void ClearCache(bool deleteOutbox)
        {
            // Goes through the device-wide cache service rather than this mailbox's Cache, with
            // deleteOutbox passed straight through.
            _deviceServices.Cache.DeleteCache(deleteOutbox);
        }

        public async Task<byte[]> GetUserImage(string email)
        {
            return _deviceServices.Contacts.GetUserImage(email);
        }

        public bool CanComposeEmail()
        {
            return _deviceServices.DeviceInteraction.CanComposeEmail;
        }

        public bool DoesOutboundMessageRequireRegistration(string messageId)
        {
            // Always false, because in this mailbox registration happens inside SendMessage.
            return false;
        }

        public Task DeleteMessage(string messageId, bool hardDelete)
        {
            return Task.CompletedTask;
        }

        public Task MoveMessage(string messageId, IMailboxFolder folder)
        {
            throw new NotSupportedException();
        }
    }
}
