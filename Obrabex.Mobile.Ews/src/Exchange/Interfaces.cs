/*
 * Contracts for the EWS side of a mailbox. One fetches account details and builds authenticated
 * ExchangeService instances. One extends an updatable mailbox with service creation and per-folder
 * initialization tracking. One manages a pull-notification subscription.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Exchange.WebServices.Data;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Ews.Exchange
{
    public interface IEwsCredentialProvider
    {
        Task<MailRecipient> GetAccountDetails();
        Task ValidateCredentials(Credentials credsToTest);
        Task<ExchangeService> GetExchangeService(Credentials creds);
    }

    public interface IEwsMailbox : IUpdatableMailbox
    {
        /// <summary>
        /// The credentials argument is optional.
        /// </summary>
        Task<ExchangeService> CreateService(Credentials creds = null);

        /// <summary>
        /// Paired with IsFolderInitialized to record, by folder id, which folders have been set up.
        /// </summary>
        void SetFolderInitialized(string folderId);
        bool IsFolderInitialized(string folderId);
    }

    public interface IEwsPullNotifier
    {
        bool IsSubscribed();
        /// <summary>
        /// renewSubscribe and Reset's resetWatermark let callers choose whether to resubscribe or
        /// restart from no watermark.
        /// </summary>
        Task<ChangeNotifications> GetEvents(bool renewSubscribe = false);
        Task Subscribe();
        void Reset(bool resetWatermark = false);
    }
}
