using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Events;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// An Office 365 mailbox: mail over EWS with the signed-in user's token, as <see cref="EwsMailbox"/>.
    /// </summary>
    public class GraphMailbox : EwsMailbox
    {
        public GraphMailbox(IEwsCredentialProvider credentialProvider, IEventAggregator eventAggregator, IDeviceServices services, ILogger logger, IExchangeOperations exchangeOperations, IGraphServiceClientFactory graphServiceClientFactory, IDurableRequestStore requestStore, IAnalyticsService analyticsService, IMailboxFolderFactory folderFactory, IEwsPullNotifier pullNotifier) : base(credentialProvider, eventAggregator, services, logger, exchangeOperations, requestStore, analyticsService, folderFactory, pullNotifier)
        {
        }
    }
}
