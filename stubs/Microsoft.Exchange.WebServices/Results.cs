// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data): views, search filters,
// results, change collections and pull subscriptions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Exchange.WebServices.Data
{
    public class FolderView
    {
        public FolderView(int pageSize, int offset = 0)
        {
            PageSize = pageSize;
            Offset = offset;
        }

        public int PageSize { get; }

        public int Offset { get; }

        public PropertySet PropertySet { get; set; }
    }

    public class ItemView
    {
        public ItemView(int pageSize, int offset = 0)
        {
            PageSize = pageSize;
            Offset = offset;
        }

        public int PageSize { get; }

        public int Offset { get; }

        public PropertySet PropertySet { get; set; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(Item item);

        /// <summary>The text of a property holds a value (case is ignored).</summary>
        public class ContainsSubstring : SearchFilter
        {
            private readonly PropertyDefinitionBase _property;
            private readonly string _value;

            public ContainsSubstring(PropertyDefinitionBase propertyDefinition, string value)
            {
                _property = propertyDefinition;
                _value = value;
            }

            /// <summary>
            /// The filter is checked here, in process, against the stub item's stored values. In
            /// EWS the filter is sent with the FindItems request and Exchange applies it on the
            /// server.
            /// </summary>
            internal override bool Matches(Item item)
            {
                item.Values.TryGetValue(_property, out var value);
                var text = value switch
                {
                    MessageBody body => body.Text,
                    EmailAddress address => address.Name + " " + address.Address,
                    IEnumerable<EmailAddress> addresses => string.Join(" ", addresses.Select(a => a.Name + " " + a.Address)),
                    _ => value?.ToString()
                };
                return text?.Contains(_value, StringComparison.OrdinalIgnoreCase) ?? false;
            }
        }

        public class SearchFilterCollection : SearchFilter
        {
            private readonly LogicalOperator _logicalOperator;
            private readonly SearchFilter[] _filters;

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                _logicalOperator = logicalOperator;
                _filters = searchFilters;
            }

            internal override bool Matches(Item item) => _logicalOperator == LogicalOperator.And
                ? _filters.All(f => f.Matches(item))
                : _filters.Any(f => f.Matches(item));
        }
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem>
    {
        internal FindItemsResults(IEnumerable<TItem> items, int totalCount, bool moreAvailable)
        {
            Items = new Collection<TItem>(items.ToList());
            TotalCount = totalCount;
            MoreAvailable = moreAvailable;
        }

        public Collection<TItem> Items { get; }

        public int TotalCount { get; }

        public bool MoreAvailable { get; }

        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FindFoldersResults : IEnumerable<Folder>
    {
        internal FindFoldersResults(IEnumerable<Folder> folders, bool moreAvailable)
        {
            Folders = new Collection<Folder>(folders.ToList());
            MoreAvailable = moreAvailable;
        }

        public Collection<Folder> Folders { get; }

        public bool MoreAvailable { get; }

        public IEnumerator<Folder> GetEnumerator() => Folders.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GetItemResponse
    {
        internal GetItemResponse(Item item)
        {
            Item = item;
        }

        public Item Item { get; }
    }

    public abstract class Change
    {
        protected Change(ChangeType changeType)
        {
            ChangeType = changeType;
        }

        public ChangeType ChangeType { get; }
    }

    public class ItemChange : Change
    {
        internal ItemChange(ChangeType changeType, ItemId itemId, Item item, bool isRead) : base(changeType)
        {
            ItemId = itemId;
            Item = item;
            IsRead = isRead;
        }

        public ItemId ItemId { get; }

        public Item Item { get; }

        public bool IsRead { get; }
    }

    public class FolderChange : Change
    {
        internal FolderChange(ChangeType changeType, FolderId folderId, Folder folder) : base(changeType)
        {
            FolderId = folderId;
            Folder = folder;
        }

        public FolderId FolderId { get; }

        public Folder Folder { get; }
    }

    public class ChangeCollection<TChange> : IEnumerable<TChange> where TChange : Change
    {
        private readonly List<TChange> _changes;

        internal ChangeCollection(List<TChange> changes, string syncState, bool moreChangesAvailable)
        {
            _changes = changes;
            SyncState = syncState;
            MoreChangesAvailable = moreChangesAvailable;
        }

        public int Count => _changes.Count;

        public string SyncState { get; }

        public bool MoreChangesAvailable { get; }

        public IEnumerator<TChange> GetEnumerator() => _changes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class NotificationEvent
    {
        public EventType EventType { get; internal set; }

        public DateTime TimeStamp { get; internal set; }

        public FolderId ParentFolderId { get; internal set; }

        public FolderId OldParentFolderId { get; internal set; }
    }

    public class ItemEvent : NotificationEvent
    {
        public ItemId ItemId { get; internal set; }

        public ItemId OldItemId { get; internal set; }
    }

    public class FolderEvent : NotificationEvent
    {
        public FolderId FolderId { get; internal set; }
    }

    public class GetEventsResults
    {
        internal GetEventsResults(List<NotificationEvent> events)
        {
            AllEvents = events;
        }

        public IEnumerable<NotificationEvent> AllEvents { get; }

        public IEnumerable<ItemEvent> ItemEvents => AllEvents.OfType<ItemEvent>();

        public IEnumerable<FolderEvent> FolderEvents => AllEvents.OfType<FolderEvent>();
    }

    /// <summary>Gives the account's events after its watermark, of the kinds subscribed to, and moves the watermark on.</summary>
    public class PullSubscription
    {
        private readonly ExchangeService _service;
        private readonly EventType[] _eventTypes;

        internal PullSubscription(ExchangeService service, string id, string watermark, EventType[] eventTypes)
        {
            _service = service;
            Id = id;
            Watermark = watermark;
            _eventTypes = eventTypes;
        }

        public string Id { get; }

        public string Watermark { get; private set; }

        public async Task<GetEventsResults> GetEvents()
        {

            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var events = StoreAccount.Open(_service).Events();
                var result = new List<NotificationEvent>();

                foreach (var e in events.Where(x => x.Seq > long.Parse(Watermark)))
                {
                    var type = e.Kind == "ReadFlagChange" ? EventType.Modified : Enum.Parse<EventType>(e.Kind);

                    if (!_eventTypes.Contains(type))
                    {
                        continue;
                    }

                    NotificationEvent notification = e.IsFolder
                        ? new FolderEvent { FolderId = new FolderId(e.ItemId) }
                        : new ItemEvent { ItemId = new ItemId(e.ItemId), OldItemId = e.OldItemId == null ? null : new ItemId(e.OldItemId) };
                    notification.EventType = type;
                    notification.TimeStamp = e.Time;
                    notification.ParentFolderId = e.FolderId == null ? null : new FolderId(e.FolderId);
                    notification.OldParentFolderId = e.OldFolderId == null ? null : new FolderId(e.OldFolderId);
                    result.Add(notification);
                }

                // The watermark here becomes the count of events in the log, as decimal text, and
                // the next call parses it back with long.Parse. Exchange gives watermarks as
                // opaque strings.
                Watermark = events.Count.ToString();
                return new GetEventsResults(result);
            }
        }
    }

    public class NameResolution
    {
        internal NameResolution(EmailAddress mailbox)
        {
            Mailbox = mailbox;
        }

        public EmailAddress Mailbox { get; }
    }

    public class NameResolutionCollection : IEnumerable<NameResolution>
    {
        private readonly List<NameResolution> _items;

        internal NameResolutionCollection(IEnumerable<NameResolution> items)
        {
            _items = items.ToList();
        }

        public IEnumerator<NameResolution> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
