/*
 * Wraps single Exchange Web Services calls, and each call awaits a service from the credential
 * provider before it runs. Message operations first bind the item as an EmailMessage with only the
 * properties they need, then act on it. List and folder calls map their results to the program's
 * own message and folder models. The pull subscription and sync calls pass their arguments
 * straight through, so their callers keep the watermark and sync state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Microsoft.Exchange.WebServices.Data;
using EventType = Microsoft.Exchange.WebServices.Data.EventType;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// The calls to Exchange Web Services, each on a service made from the active mailbox's credentials.
    /// </summary>
    public class ExchangeOperations : IExchangeOperations
    {
        private readonly IMailboxCredentialFactory _credentialFactory;

        public ExchangeOperations(IMailboxCredentialFactory credentialFactory)
        {
            _credentialFactory = credentialFactory;
        }

        /// <summary>
        /// No service is held in a field, and every operation calls this again.
        /// </summary>
        private Task<ExchangeService> GetService() => _credentialFactory.GetCredentialsProvider().GetExchangeService(null);

        public async Task DeleteMessage(DeleteMode deleteMode, string messageId)
        {
            // IdOnly limits the bind to the id, which is the least that Delete needs.
            var item = await GetItem(messageId, new PropertySet(BasePropertySet.IdOnly));
            await item.Delete(deleteMode);
        }

        public async Task<string> MoveMessage(string messageId, string targetFolderId)
        {
            var item = await GetItem(messageId, new PropertySet(BasePropertySet.IdOnly));
            var moved = await item.Move(targetFolderId);
            // Returns the id of the item that Move hands back in the target folder, not messageId.
            return moved.Id.UniqueId;
        }

        public async Task<IMailMessage> GetMessage(string id, PropertySet propertySet)
        {
            return (await GetItem(id, propertySet)).ToMailMessage();
        }

        public async Task<IEnumerable<IMailMessage>> GetMessages(IEnumerable<string> ids, PropertySet propertySet)
        {
            // A response whose Item is not an EmailMessage, including a null Item, is dropped, so
            // the result may hold fewer messages than ids.
            return (await GetItems(ids, propertySet)).Where(x => x.Item is EmailMessage).Select(x => x.Item.ToMailMessage()).ToList();
        }

        public async Task<FindItemsResults<Item>> FindItems(string folderId, SearchFilter searchFilter, ItemView view)
        {
            return await (await GetService()).FindItems(folderId, searchFilter, view);
        }

        public async Task<IEnumerable<GetItemResponse>> GetItems(IEnumerable<string> ids, PropertySet propertySet)
        {
            return await (await GetService()).BindToItems(ids.Select(x => new ItemId(x)), propertySet);
        }

        /// <summary>
        /// A WellKnownFolderName or a string converts implicitly to FolderId, so both methods reach
        /// the same private GetFolderInfo.
        /// </summary>
        public Task<IEnumerable<IFolderInfo>> GetRootFolderInfo() => GetFolderInfo(WellKnownFolderName.MsgFolderRoot);

        public Task<IEnumerable<IFolderInfo>> GetSubFolderInfo(string folderId) => GetFolderInfo(folderId);

        private async Task<IEnumerable<IFolderInfo>> GetFolderInfo(FolderId parentFolderId)
        {
            // A page size of int.MaxValue asks for every sub folder in one request rather than
            // paging.
            var result = await (await GetService()).FindFolders(parentFolderId, new FolderView(int.MaxValue) { PropertySet = PropertySets.Folder });
            return result.FilterMessageFolders().Select(x => x.ToFolderInfo()).ToList();
        }

        public async Task MarkAsMessage(bool markAsRead, string messageId)
        {
            // Loads IsRead alongside the id so that the change is tracked and sent by Update.
            var message = await GetItem(messageId, new PropertySet(BasePropertySet.IdOnly) { EmailMessageSchema.IsRead });
            message.IsRead = markAsRead;
            await message.Update(ConflictResolutionMode.AutoResolve);
        }

        public Task<Folder> GetFolder(FolderId folderId) => GetFolder(folderId, PropertySets.Folder);

        public async Task<Folder> GetFolder(FolderId folderId, PropertySet propertySet)
        {
            return await Folder.Bind(await GetService(), folderId, propertySet);
        }

        public async Task<IFolderInfo> GetFolderInfo(FolderId folderId, PropertySet propertySet)
        {
            return (await GetFolder(folderId, propertySet)).ToFolderInfo();
        }

        public async Task<ChangeCollection<FolderChange>> SyncFolderHierarchy()
        {
            // With no sync state, every call returns the whole hierarchy rather than only the
            // changes since an earlier call.
            return await (await GetService()).SyncFolderHierarchy(PropertySets.Folder, null);
        }

        public async Task<EmailMessage> GetItem(string id, PropertySet propertySet)
        {
            return await EmailMessage.Bind(await GetService(), id, propertySet);
        }

        public async Task<EmailMessage> GetItem(string id)
        {
            // Without a property set, Bind loads the item's default first-class properties.
            return await EmailMessage.Bind(await GetService(), id);
        }

        public async Task<ChangeCollection<ItemChange>> SyncFolderItems(FolderId folderId, PropertySet propertySet, int pageSize, int noOfDays, SyncFolderItemsScope scope, string syncState)
        {
            // Passing the SyncState of the previous result resumes the sync, while null starts
            // from the beginning. pageSize caps the changes returned per call.
            return await (await GetService()).SyncFolderItems(folderId, propertySet, null, pageSize, scope, syncState);
        }

        public async Task<PullSubscription> SubscribeToPullNotificationsOnAllFolders(int timeOut, string waterMark, EventType[] eventTypes)
        {
            return await (await GetService()).SubscribeToPullNotificationsOnAllFolders(timeOut, waterMark, eventTypes);
        }

        public async Task<IEnumerable<MailRecipient>> SearchPeople(string filter)
        {
            var result = await (await GetService()).ResolveName(filter);
            // Each resolved name becomes a recipient built from its mailbox address and display
            // name.
            return result.Select(x => MailRecipient.Create(x.Mailbox.Address, x.Mailbox.Name)).ToList();
        }
    }
}
