/*
 * Presents an Exchange-backed mailbox whose folders are built locally: Recent, Sent Packages and
 * an Outbox. Change polling returns nothing and mailbox search is turned off. Reader-type messages
 * marked as read are copied into the local Recent folder, while other messages go through the
 * inherited Exchange handling.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Ews.Reader;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Prism.Events;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Ews.Hybrid
{
    internal class HybridMailbox : EwsMailbox
    {
        public HybridMailbox(IEwsCredentialProvider credentialProvider, IEventAggregator eventAggregator, IDeviceServices services, ILogger logger, IExchangeOperations exchangeOperations, IDurableRequestStore requestStore, IAnalyticsService analyticsService, IMailboxFolderFactory folderFactory, IEwsPullNotifier pullNotifier) : base(credentialProvider, eventAggregator, services, logger, exchangeOperations, requestStore, analyticsService, folderFactory, pullNotifier)
        {
        }

        public override bool CanSearchMessages => false;

        public override async Task MarkAsRead(IMailMessage message)
        {
            if (message.MessageType == MessageType.Reader)
            {
                // Folders are rebuilt on every GetFolders call, but LocalFolder stores its
                // messages in the mailbox Cache, so a fresh Recent instance still reaches earlier
                // additions. AddMessage skips a message that is already stored.
                var recent = (await GetFolders(false)).FirstOrDefault(x => x.Id == "recent");
                await recent.AddMessage(message);
            }
            else
            {
                await base.MarkAsRead(message);
            }
        }

        public override async Task<IEnumerable<IMailboxFolder>> GetFolders(bool force)
        {
            await Task.Delay(5); //this allows the activity indicator to display, given we're generating data locally
            var recent = new LocalFolder("recent", "Recent", MailboxFolderType.Recent, Cache, EventAggregator, Logger);
            var sent = new LocalFolder("sent", "Sent Packages", MailboxFolderType.Sent, Cache, EventAggregator, Logger);
            // Only the outbox contents are read from the cache at this point; Recent and Sent read
            // through their folder caches on demand.
            var outbox = new OutboxFolder(Cache.GetOutbox(), this, EventAggregator)
            {
                DisplayName = "Outbox"
            };

            return new List<IMailboxFolder>
            {
                recent,
                sent,
                outbox
            };
        }

        /// <summary>
        /// Always reports an empty change set, so no server changes reach these local folders
        /// through this path.
        /// </summary>
        public override Task<GetChangesResponse> GetChanges(
            bool initializeOnly = false, bool shouldSyncFolders = true)
        {
            return Task.FromResult(GetChangesResponse.Empty);
        }
    }
}
