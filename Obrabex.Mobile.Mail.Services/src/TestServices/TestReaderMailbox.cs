/*
 * Stands in for a read-only mailbox in which only folder listing works; almost every other member
 * throws NotImplementedException. GetRootFolders and GetFolders return the same two folders,
 * Recent and Sent Packages. They are built fresh on each call after a short delay, and the force
 * flag is ignored. The SentMessageAdded event is declared but never raised here.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestReaderMailbox : IMailbox
    {
        public event EventHandler SentMessageAdded;

        public async Task<IEnumerable<IMailboxFolder>> GetRootFolders(bool force)
        {
            // Root folders and the full folder list are the same here, because there is no
            // nesting.
            return await GetFolders(force);
        }

        public async Task<IEnumerable<IMailboxFolder>> GetFolders(bool force)
        {
            // The 5 ms delay makes the call complete asynchronously rather than synchronously, as
            // a real fetch would.
            await Task.Delay(5);
            // Both folders get 0 as the last argument. New instances are made on every call, so
            // separate callers never share folder objects.
            var recent = new TestFolder(this, MailboxFolderType.Recent, "recent", "Recent", 0);
            var sent = new TestFolder(this, MailboxFolderType.SentPackages, "sent", "Sent Packages", 0);

            var folders = new List<IMailboxFolder>()
            {
                recent,
                sent
            };

            return folders;
        }

        public Task<IMailboxFolder> GetFolder(string folderId)
        {
            return null;
        }

        /// <summary>
        /// Every member from here to the end throws NotImplementedException except
        /// CanSearchMessages, so callers must check the mailbox type before using any of them.
        /// </summary>
        public Task SendMessage(ISentMailMessage sentMessage)
        {
            throw new NotImplementedException();
        }

        public Task SendMessage(SentMailMessage sentMessage)
        {
            throw new NotImplementedException();
        }

        public Task SyncOutbox(IMailEncryptionService encryptionServices)
        {
            throw new NotImplementedException();
        }

        public Task<MailRecipient> GetAccountDetails()
        {
            throw new NotImplementedException();
        }

        public Task<IEnumerable<MailRecipient>> SearchContacts(string filter)
        {
            throw new NotImplementedException();
        }

        public Task MarkAsRead(IMailMessage message)
        {
            throw new NotImplementedException();
        }

        public async Task MarkAsUnread(string messageId)
        {
            throw new NotImplementedException();
        }

        public void CancelSend(string messageId)
        {
            throw new NotImplementedException();
        }

        public Task RetryMessage(string messageId)
        {
            throw new NotImplementedException();
        }

        public Task SaveToDrafts(IMailMessage message, SendType replyType, string messageId = null)
        {
            throw new NotImplementedException();
        }

        public void PruneCache()
        {
            throw new NotImplementedException();
        }

        public void ClearCache(bool deleteOutbox)
        {
            throw new NotImplementedException();
        }

        public Task<long?> MaxMessageSizeAsync()
        {
            throw new NotImplementedException();
        }

        public Task ValidateCredentials(Credentials credsToTest)
        {
            throw new NotImplementedException();
        }

        public Task<IEnumerable<MailRecipient>> ExpandDistributionList(IEnumerable<MailRecipient> recipients)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Has no setter or initializer, so it always reads false.
        /// </summary>
        public bool CanSearchMessages { get; }

        public Task<MailboxSearchResult> SearchMessages(string searchTerm, IMailboxFolder folder, int offset, int count, bool previousSearchOffline)
        {
            throw new NotImplementedException();
        }

        public Task<GetChangesResponse> GetChanges(bool initializeOnly = false, bool shouldSyncFolders = true)
        {
            throw new NotImplementedException();
        }

        public Task<byte[]> GetUserImage(string email)
        {
            throw new NotImplementedException();
        }

        public bool CanComposeEmail() => throw new NotImplementedException();


        public bool DoesOutboundMessageRequireRegistration(string messageId) => throw new NotImplementedException();
    }
}
