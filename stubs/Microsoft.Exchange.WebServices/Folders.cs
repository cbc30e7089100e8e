// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data): mail folders of the local store.
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Folder
    {
        // PR_ATTR_HIDDEN, the MAPI property that hides a folder.
        private const int HiddenTag = 0x10F4;

        private static readonly PropertyDefinition[] Schema =
        {
            FolderSchema.WellKnownFolderName, FolderSchema.DisplayName, FolderSchema.ParentFolderId, FolderSchema.FolderClass,
            FolderSchema.UnreadCount, FolderSchema.TotalCount, FolderSchema.ChildFolderCount
        };

        private PropertySet _loaded;

        private Folder()
        {
        }

        public FolderId Id { get; private set; }

        public FolderId ParentFolderId { get; private set; }

        public string DisplayName { get; private set; }

        public string FolderClass { get; private set; }

        public int UnreadCount { get; private set; }

        public int TotalCount { get; private set; }

        public int ChildFolderCount { get; private set; }

        public WellKnownFolderName? WellKnownFolderName { get; private set; }

        public string WellKnownFolderNameAsString => WellKnownFolderName?.ToString();

        public ExtendedPropertyCollection ExtendedProperties { get; } = new ExtendedPropertyCollection();

        public Collection<PropertyDefinitionBase> GetLoadedPropertyDefinitions() => new Collection<PropertyDefinitionBase>(
            Schema.Where(_loaded.Includes).Cast<PropertyDefinitionBase>().Concat(_loaded.OfType<ExtendedPropertyDefinition>()).ToList());

        public static async Task<Folder> Bind(ExchangeService service, FolderId id, PropertySet propertySet)
        {

            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(service);
                return FromStore(account, Find(account, id), propertySet);
            }
        }

        internal static StoreFolder Find(StoreAccount account, FolderId id) => account.Folder(id)
            ?? throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");

        internal static Folder FromStore(StoreAccount account, StoreFolder stored, PropertySet propertySet)
        {
            var items = stored.Items().ToList();
            // Every property is filled whatever the property set asks for, so one that was not
            // requested still reads with its value; EWS throws ServiceObjectPropertyException when
            // a property that was not loaded is read.
            var folder = new Folder
            {
                _loaded = propertySet ?? PropertySet.FirstClassProperties,
                Id = new FolderId(stored.Id),
                ParentFolderId = stored.Info.ParentId == null ? null : new FolderId(stored.Info.ParentId),
                DisplayName = stored.Info.DisplayName,
                FolderClass = stored.Info.FolderClass,
                UnreadCount = items.Count(i => !i.IsRead),
                TotalCount = items.Count,
                ChildFolderCount = account.Folders().Count(f => f.Info.ParentId == stored.Id),
                WellKnownFolderName = System.Enum.TryParse(stored.Info.WellKnownName, out WellKnownFolderName name) ? name : null
            };

            // Of the requested extended properties, only the hidden flag is returned; EWS returns
            // any requested extended property the folder has.
            foreach (var hidden in folder._loaded.OfType<ExtendedPropertyDefinition>().Where(p => p.Tag == HiddenTag))
            {
                folder.ExtendedProperties.Items.Add(new ExtendedProperty(hidden, stored.Info.Hidden));
            }

            return folder;
        }
    }
}
