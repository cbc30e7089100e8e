// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data): ExchangeService and its
// credentials. The URL's host names the server in the local store (see Store.cs); each request checks
// the credentials against the account there, and completes later (Task.Yield), as a request over the network does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ExchangeCredentials
    {
    }

    public class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password, string domain = null)
        {
            User = username;
            Password = password;
            Domain = domain;
        }

        public string User { get; }

        public string Password { get; }

        public string Domain { get; }
    }

    /// <summary>A token of a cloud sign-in; the local store has no accounts for it.</summary>
    public class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token)
        {
            Token = token;
        }

        public string Token { get; }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone = null)
        {
            RequestedServerVersion = requestedServerVersion;
            TimeZone = timeZone ?? TimeZoneInfo.Local;
        }

        public ExchangeVersion RequestedServerVersion { get; }

        public TimeZoneInfo TimeZone { get; }

        public Uri Url { get; set; }

        public ExchangeCredentials Credentials { get; set; }

        /// <summary>The folders directly under a folder.</summary>
        public async Task<FindFoldersResults> FindFolders(FolderId parentFolderId, FolderView view)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(this);
                var parent = Folder.Find(account, parentFolderId);
                var children = account.Folders().Where(f => f.Info.ParentId == parent.Id).OrderBy(f => f.Info.DisplayName).ToList();
                // Uses only the view's offset, page size and property set and always sorts by
                // display name, where EWS applies the view's traversal and ordering.
                return new FindFoldersResults(children.Skip(view.Offset).Take(view.PageSize).Select(f => Folder.FromStore(account, f, view.PropertySet)),
                    view.Offset + view.PageSize < children.Count);
            }
        }

        /// <summary>The items of a folder that match the filter, newest first.</summary>
        public async Task<FindItemsResults<Item>> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(this);
                var matches = new List<Item>();

                foreach (var stored in Folder.Find(account, parentFolderId).Items())
                {
                    var item = new EmailMessage(this);
                    item.Fill(stored, view.PropertySet ?? PropertySet.FirstClassProperties);

                    if (searchFilter == null || searchFilter.Matches(item))
                    {
                        matches.Add(item);
                    }
                }

                // Always sorts by DateTimeReceived, newest first, and reads no order from the
                // view, where EWS follows the view's OrderBy.
                return new FindItemsResults<Item>(matches.OrderByDescending(x => x.DateTimeReceived).Skip(view.Offset).Take(view.PageSize),
                    matches.Count, view.Offset + view.PageSize < matches.Count);
            }
        }

        /// <summary>One response per id; an item that is not in the store has none.</summary>
        public async Task<IEnumerable<GetItemResponse>> BindToItems(IEnumerable<ItemId> itemIds, PropertySet propertySet)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(this);
                var responses = new List<GetItemResponse>();

                foreach (var id in itemIds)
                {
                    var stored = account.Item(id.UniqueId);
                    var item = stored == null ? null : new EmailMessage(this);
                    item?.Fill(stored, propertySet);
                    responses.Add(new GetItemResponse(item));
                }

                return responses;
            }
        }

        /// <summary>What changed in a folder's items since the sync state (all its items for none), at most maxChangesReturned at a time.</summary>
        public async Task<ChangeCollection<ItemChange>> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet,
            IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
        {
            // ignoredItemIds and syncScope go unused here, while EWS leaves the ignored items out
            // of the changes it returns.
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(this);
                var folder = account.Folder(syncFolderId)
                    ?? throw new ServiceResponseException(ServiceError.ErrorSyncFolderNotFound, "The specified folder could not be found in the store.");
                var (changes, state, more) = account.SyncItems(folder.Id, syncState, maxChangesReturned);
                var result = new List<ItemChange>();

                foreach (var (id, type, isRead) in changes)
                {
                    var stored = folder.Item(id);
                    var item = type == ChangeType.Create && stored != null ? new EmailMessage(this) : null;
                    item?.Fill(stored, propertySet);

                    if (type != ChangeType.Create || item != null)
                    {
                        result.Add(new ItemChange(type, new ItemId(id), item, isRead));
                    }
                }

                return new ChangeCollection<ItemChange>(result, state, more);
            }
        }

        /// <summary>The account's folders that were made or removed since the sync state (every folder for none).</summary>
        public async Task<ChangeCollection<FolderChange>> SyncFolderHierarchy(PropertySet propertySet, string syncState)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(this);
                var events = account.Events();
                // The sync state here is the account's event count as a decimal string, read back
                // with long.Parse, not an opaque EWS state.
                var changes = syncState == null
                    ? account.Folders().Where(f => f.Info.ParentId != null).Select(f => f.Id).Select(id => (Type: ChangeType.Create, Id: id))
                    : events.Where(e => e.IsFolder && e.Seq > long.Parse(syncState))
                        .Select(e => (Type: e.Kind == nameof(EventType.Deleted) ? ChangeType.Delete : ChangeType.Create, Id: e.ItemId));

                return new ChangeCollection<FolderChange>(changes.Select(c =>
                {
                    var stored = account.Folder(c.Id);
                    return new FolderChange(stored == null ? ChangeType.Delete : c.Type, new FolderId(c.Id),
                        stored == null ? null : Folder.FromStore(account, stored, propertySet));
                }).ToList(), events.Count.ToString(), false);
            }
        }

        /// <summary>A subscription to the events of all folders after the watermark (from now for none).</summary>
        public async Task<PullSubscription> SubscribeToPullNotificationsOnAllFolders(int timeout, string watermark, params EventType[] eventTypes)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(this);
                // The timeout goes unused here, while EWS drops a subscription that is not polled
                // within that many minutes.
                return new PullSubscription(this, Guid.NewGuid().ToString("N"), watermark ?? account.Events().Count.ToString(), eventTypes);
            }
        }

        /// <summary>The accounts of the server whose address or display name holds the text.</summary>
        public async Task<NameResolutionCollection> ResolveName(string nameToResolve)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(this);
                return new NameResolutionCollection(account.Accounts()
                    .Where(a => a.Address.Contains(nameToResolve, StringComparison.OrdinalIgnoreCase)
                                || a.Info.DisplayName.Contains(nameToResolve, StringComparison.OrdinalIgnoreCase))
                    .Select(a => new NameResolution(new EmailAddress(a.Info.DisplayName, a.Address))));
            }
        }
    }
}
