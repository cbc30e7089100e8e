/*
 * Creates EwsMailboxFolder instances. Every one shares the same event aggregator, mailbox cache,
 * device services, logger, Exchange operations, durable request store and analytics service. Each
 * folder also receives this factory, so every folder built here holds a reference back to it.
 * Folders start with an empty message collection. Their starting state comes from a cached record,
 * from folder info, or from a live EWS Folder.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Exchange.WebServices.Data;
using Prism.Events;

namespace Obrabex.Mobile.Ews.Exchange
{
    public class MailboxFolderFactory(IEventAggregator eventAggregator, IDeviceServices services, ILogger logger, IExchangeOperations exchangeOperations, IDurableRequestStore durableRequestStore, IAnalyticsService analyticsService) : IMailboxFolderFactory
    {
        private readonly ILogger _logger = logger;
        private readonly IExchangeOperations _exchangeOperations = exchangeOperations;
        private readonly IEventAggregator _eventAggregator = eventAggregator;
        /// <summary>
        /// The mailbox cache is looked up once, when the factory is constructed, and reused for
        /// every folder it creates.
        /// </summary>
        private readonly IMailboxCache _cache = services.Cache.GetMailboxCache(string.Empty);
        private readonly IDeviceServices _deviceServices = services;
        private readonly IDurableRequestStore _durableRequestStore = durableRequestStore;
        private readonly IAnalyticsService _analyticsService = analyticsService;

        public IMailboxFolder CreateFolder(Folder folder, bool mapProperties = true)
        {
            // Basic info comes from the EWS folder's ToFolderInfo conversion.
            var mailboxFolder = new EwsMailboxFolder(folder.ToFolderInfo(), [], _eventAggregator, _cache, _deviceServices, _logger, _exchangeOperations, _durableRequestStore, _analyticsService, this);

            if (mapProperties)
            {
                // Copies further values from the EWS folder onto the new object.
                EwsMailboxFolder.MapFolderProperties(mailboxFolder, folder);
            }

            return mailboxFolder;
        }

        /// <summary>
        /// The cached record supplies the folder info. IsExpanded and HasSubFolders are copied over
        /// as well, so the restored folder keeps its expansion state and sub-folder flag.
        /// </summary>
        public IMailboxFolder CreateFolder(CachedMailboxFolder folder) => new EwsMailboxFolder(folder, [], _eventAggregator, _cache, _deviceServices, _logger, _exchangeOperations, _durableRequestStore, _analyticsService, this)
        {
            IsExpanded = folder.IsExpanded,
            HasSubFolders = folder.HasSubFolders
        };

        /// <summary>
        /// The as cast gives null instead of throwing if the created folder does not implement
        /// IUpdatableMailboxFolder.
        /// </summary>
        public IUpdatableMailboxFolder CreateUpdatableFolder(CachedMailboxFolder folder) => CreateFolder(folder) as IUpdatableMailboxFolder;
        public IUpdatableMailboxFolder CreateUpdatableFolder(Folder folder, bool mapProperties = true) => CreateFolder(folder, mapProperties) as IUpdatableMailboxFolder;

        public IUpdatableMailboxFolder CreateUpdatableFolder(IFolderInfo folderInfo) => new EwsMailboxFolder(folderInfo, [], _eventAggregator, _cache, _deviceServices, _logger, _exchangeOperations, _durableRequestStore, _analyticsService, this);
    }
}
