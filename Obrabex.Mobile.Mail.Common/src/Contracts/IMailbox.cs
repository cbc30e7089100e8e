/*
 * Declares the operations one mailbox offers: listing folders with an optional cache bypass,
 * sending and outbox sync, read state, drafts, contact search, distribution list expansion,
 * message search, change retrieval, credential checks and cache management. Most members return
 * tasks; CancelSend, PruneCache, ClearCache, CanComposeEmail and
 * DoesOutboundMessageRequireRegistration are synchronous.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IMailbox
    {
        bool CanSearchMessages { get; }
        event EventHandler SentMessageAdded;

        Task<IEnumerable<IMailboxFolder>> GetRootFolders(bool ignoreCache = false);
        Task<IEnumerable<IMailboxFolder>> GetFolders(bool force);
        Task<IMailboxFolder> GetFolder(string folderId);
        Task SendMessage(ISentMailMessage sentMessage);
        Task SyncOutbox(IMailEncryptionService encryptionServices);
        Task<MailRecipient> GetAccountDetails();
        Task<IEnumerable<MailRecipient>> SearchContacts(string filter);
        /// <summary>
        /// MarkAsRead takes the whole message, while MarkAsUnread takes only its id.
        /// </summary>
        Task MarkAsRead(IMailMessage message);
        Task MarkAsUnread(string messageId);
        void CancelSend(string messageId);
        Task RetryMessage(string messageId);
        Task SaveToDrafts(IMailMessage message, SendType replyType, string messageId = null);
        void PruneCache();
        void ClearCache(bool deleteOutbox);
        Task<long?> MaxMessageSizeAsync();
        Task ValidateCredentials(Credentials credsToTest);
        Task<IEnumerable<MailRecipient>> ExpandDistributionList(IEnumerable<MailRecipient> recipients);
        Task<MailboxSearchResult> SearchMessages(string searchTerm, IMailboxFolder folder, int offset, int count, bool previousSearchOffline);        
        /// <summary>
        /// A call with no arguments passes initializeOnly as false and shouldSyncFolders as true.
        /// </summary>
        Task<GetChangesResponse> GetChanges(bool initializeOnly = false, bool shouldSyncFolders = true);
        Task<byte[]> GetUserImage(string email);
        bool CanComposeEmail();
        bool DoesOutboundMessageRequireRegistration(string messageId);
    }
}
