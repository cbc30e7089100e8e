/*
 * Declares the Exchange Web Services operations the mail layer calls: deleting, moving, marking
 * and fetching messages, listing and reading folders, syncing the folder hierarchy and folder
 * items, pull notifications and people search. Item ids go in as plain strings and folder ids as
 * EWS FolderId. Results come back either as EWS types or as the app's mail models. The EventType
 * alias picks the EWS type over any same-named type from the other imported namespaces.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using EventType = Microsoft.Exchange.WebServices.Data.EventType;

namespace Obrabex.Mobile.Ews.Exchange
{
    public interface IExchangeOperations
    {
        Task DeleteMessage(DeleteMode deleteMode, string messageId);
        Task<string> MoveMessage(string messageId, string targetFolderId);
        Task<IMailMessage> GetMessage(string id, PropertySet propertySet);
        Task<IEnumerable<IMailMessage>> GetMessages(IEnumerable<string> ids, PropertySet propertySet);
        Task<FindItemsResults<Item>> FindItems(string folderId, SearchFilter searchFilter, ItemView view);
        Task<IEnumerable<GetItemResponse>> GetItems(IEnumerable<string> ids, PropertySet propertySet);

        Task<IEnumerable<IFolderInfo>> GetRootFolderInfo();
        Task<IEnumerable<IFolderInfo>> GetSubFolderInfo(string folderId);

        Task MarkAsMessage(bool markAsRead, string messageId);
        Task<Folder> GetFolder(FolderId folderId);
        Task<Folder> GetFolder(FolderId folderId, PropertySet propertySet);
        Task<IFolderInfo> GetFolderInfo(FolderId folderId, PropertySet propertySet);

        Task<ChangeCollection<FolderChange>> SyncFolderHierarchy();

        Task<EmailMessage> GetItem(string id, PropertySet propertySet);
        Task<EmailMessage> GetItem(string id);

        /// <summary>
        /// With EWS, the ChangeCollection returned carries a SyncState string. Passing that string
        /// back as syncState on the next call asks only for changes since then.
        /// </summary>
        Task<ChangeCollection<ItemChange>> SyncFolderItems(FolderId folderId, PropertySet propertySet, int pageSize, int noOfDays, SyncFolderItemsScope scope, string syncState);

        /// <summary>
        /// With EWS, a pull subscription timeout is in minutes. A watermark from an earlier
        /// subscription resumes events from that point rather than from now.
        /// </summary>
        Task<PullSubscription> SubscribeToPullNotificationsOnAllFolders(int timeOut, string waterMark, EventType[] eventTypes);

        Task<IEnumerable<MailRecipient>> SearchPeople(string filter);
    }
}
