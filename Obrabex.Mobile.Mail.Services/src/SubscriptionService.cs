/*
 * Manages in-app subscription state by combining three sources: the platform store through
 * IInAppBilling, a Salesforce connector, and a status stored locally under the
 * SDX_SUBSCRIPTION_STATUS setting. A purchase marks the status Processing, then posts a receipt to
 * the connector in a background task. That task switches the status to Subscribed on success, or
 * back to NotSubscribed on a BadRequest. Status queries trust the server, except when the server
 * reports no subscription while the local value is still Processing; then the receipt sync is
 * retried. Each store operation connects first and disconnects in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Prism.Events;
using Xamarin.Essentials;

namespace Obrabex.Mobile.Mail.Services
{
    public class SubscriptionService : ISubscriptionService
    {
        private readonly ISalesforceConnectorService _connectorService;
        private readonly IDeviceServices _deviceServices;
        private readonly IInAppBilling _inAppBilling;
        private readonly ILogger _logger;
        private readonly IEventAggregator _eventAggregator;

        public SubscriptionService(IInAppBilling inAppBilling, ISalesforceConnectorService connectorService,
            IDeviceServices deviceServices, ILogger logger, IEventAggregator eventAggregator)
        {
            _inAppBilling = inAppBilling;
            _connectorService = connectorService;
            _deviceServices = deviceServices;
            _logger = logger;
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Queries store details for the single platform-specific subscription product. The id is
        /// chosen from DeviceInfo.Platform, so any non-iOS platform gets the Android id.
        /// </summary>
        public async Task<IEnumerable<InAppBillingProduct>> GetProducts()
        {
            try
            {
                var connected = await _inAppBilling.ConnectAsync(true);
                
                // A failed connection throws here, but the finally block still runs
                // DisconnectAsync.
                if(!connected)
                    throw new SubscriptionServiceException("Unable to connect to the store");

                return await _inAppBilling.GetProductInfoAsync(ItemType.Subscription, DeviceInfo.Platform == DevicePlatform.iOS
                    ? "com.obrabex.mobile.switch.ebs_e"
                    : "com.obrabex.switchdroid.ebs_e1");
            }
            finally
            {
                await _inAppBilling.DisconnectAsync();
            }
        }

        /// <summary>
        /// Returns the server status in every successful case. The local setting only decides
        /// whether a receipt sync must be retried.
        /// </summary>
        public async Task<SubscriptionStatus> GetSubscriptionStatus()
        {
            try
            {
                var status = await _connectorService.GetSubscriptionStatus();

                // A missing or unparsable stored value leaves localStatus at the enum's default
                // value, so unless that default is Processing the server value is simply stored.
                Enum.TryParse(_deviceServices.Settings.GetValueAsString("SDX_SUBSCRIPTION_STATUS"), out SubscriptionStatus localStatus);

                // Processing locally but NotSubscribed or Expired on the server means a purchase
                // whose receipt never reached the connector. Example: server says Expired, local
                // says Processing, and a device receipt exists; the sync is restarted and Expired
                // is still returned, with any Subscribed update arriving later through the event.
                if ((status == SubscriptionStatus.NotSubscribed || status == SubscriptionStatus.Expired) &&
                    localStatus == SubscriptionStatus.Processing)
                {
                    var receipt = await GetReceiptForRetrySync();

                    // With no receipt from device storage or from the store there is nothing to
                    // sync, so the pending state is dropped.
                    if(!string.IsNullOrWhiteSpace(receipt))
                        SyncReceiptToSalesforce(receipt);
                    else
                        await ResetProcessingStatus();
                }
                else
                {
                    // Outside the retry case the server status overwrites the local one, keeping
                    // the setting a cache of the server value.
                    await _deviceServices.Settings.SetValueAsString("SDX_SUBSCRIPTION_STATUS", status.ToString());
                }

                return status;
            }
            catch (SalesForceConnectorException ex)
            {
                _logger.SalesforceConnectorFailedToGetSubscriptionStatus(ex);
                throw new SubscriptionServiceException("Unable to retrieve subscription status", ex);
            }
        }

        /// <summary>
        /// Returns true as soon as the store reports Purchased and the background sync has been
        /// started, not when the connector has accepted the receipt. Any other purchase state
        /// returns false without touching the stored status.
        /// </summary>
        public async Task<bool> PurchaseProduct(string productId)
        {
            try
            {
                var connected = await _inAppBilling.ConnectAsync(true);

                if (!connected)
                    throw new SubscriptionServiceException("Unable to connect to the store");

                var purchase = await _inAppBilling.PurchaseAsync(productId, ItemType.Subscription);

                if (purchase.State == PurchaseState.Purchased)
                {
                    // Processing is published and stored before the sync starts, so a later
                    // GetSubscriptionStatus can detect and retry an unfinished sync.
                    _eventAggregator.GetEvent<SubscriptionUpdatedEvent>().Publish(SubscriptionStatus.Processing);
                    await _deviceServices.Settings.SetValueAsString("SDX_SUBSCRIPTION_STATUS", SubscriptionStatus.Processing.ToString());

                    var localReceipt = GetLocalReceipt();

                    // The device-stored receipt is preferred; the purchase token is the fallback
                    // when storage has none.
                    if (string.IsNullOrWhiteSpace(localReceipt))
                        localReceipt = purchase.PurchaseToken;

                    SyncReceiptToSalesforce(localReceipt);

                    return true;
                }

                return false;
            }
            catch (SalesForceConnectorException ex)
            {
                _logger.SalesforceConnectorFailedToPostReceipt(ex);
                throw new SubscriptionServiceException("Failed to post receipt data to the Salesforce connector", ex);
            }
            finally
            {
                await _inAppBilling.DisconnectAsync();
            }
        }

        /// <summary>
        /// Maps the device OS to the distributor label sent with the receipt. An enum value outside
        /// the four handled ones throws ArgumentOutOfRangeException inside the background sync
        /// task.
        /// </summary>
        private string GetDistributor()
        {
            var platform = _deviceServices.Settings.GetDeviceOS();

            switch (platform)
            {
                case DeviceOS.Unknown:
                    return "unknown";
                case DeviceOS.Xamarin_Forms_Runtime_Testing:
                    return "test";
                case DeviceOS.iOS:
                    return "apple";
                case DeviceOS.Android:
                    return "google";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private string GetLocalReceipt() => _deviceServices.Storage.GetAppStoreReceipt();

        /// <summary>
        /// Tries the device-stored receipt first and only connects to the store when that receipt
        /// is blank.
        /// </summary>
        private async Task<string> GetReceiptForRetrySync()
        {
            var receipt = GetLocalReceipt();

            if (!string.IsNullOrWhiteSpace(receipt))
                return receipt;

            return await GetStoreReceipt();
        }

        /// <summary>
        /// Looks up the purchase of this app's subscription product. An empty string stands for no
        /// purchased product, which GetSubscriptionStatus treats as having no receipt.
        /// </summary>
        private async Task<string> GetStoreReceipt()
        {
            try
            {
                await _inAppBilling.ConnectAsync(true);

                var purchases = await _inAppBilling.GetPurchasesAsync(ItemType.Subscription);

                var appPurchase = purchases.FirstOrDefault(p => p.ProductId == GetProductCode());

                if (appPurchase != null && appPurchase.State == PurchaseState.Purchased)
                    return appPurchase.PurchaseToken;

                return string.Empty;
            }
            finally
            {
                await _inAppBilling.DisconnectAsync();
            }
        }

        /// <summary>
        /// Picks the product id from the settings' device OS, unlike GetProducts, which uses
        /// DeviceInfo.Platform. Any OS other than iOS, including the test runtime, gets the Android
        /// id.
        /// </summary>
        private string GetProductCode()
        {
            if (_deviceServices.Settings.GetDeviceOS() == DeviceOS.iOS)
                return "com.obrabex.mobile.switch.ebs_e";

            return "com.obrabex.switchdroid.ebs_e1";
        }

        /// <summary>
        /// Starts the post on a thread-pool task and returns at once; callers do not wait for the
        /// outcome.
        /// </summary>
        private void SyncReceiptToSalesforce(string receipt)
        {
            Task.Run(async () =>
            {
                var success = false;

                try
                {
                    success = await _connectorService.PostReceipt(receipt, GetDistributor());
                }
                catch (SalesForceConnectorException ex)
                {
                    _logger.SalesforceConnectorFailedToPostReceipt(ex);

                    // Only a BadRequest resets the status to NotSubscribed. Other connector
                    // failures leave Processing stored, so the next GetSubscriptionStatus that
                    // sees no server subscription retries the sync.
                    if (ex.StatusCode == HttpStatusCode.BadRequest)
                        await ResetProcessingStatus();
                }

                if (success)
                {
                    _eventAggregator.GetEvent<SubscriptionUpdatedEvent>().Publish(SubscriptionStatus.Subscribed);
                    await _deviceServices.Settings.SetValueAsString("SDX_SUBSCRIPTION_STATUS", SubscriptionStatus.Subscribed.ToString());
                }
            });
        }

        /// <summary>
        /// Publishes NotSubscribed to subscribers and persists it, ending the Processing state.
        /// </summary>
        private async Task ResetProcessingStatus()
        {
            _eventAggregator.GetEvent<SubscriptionUpdatedEvent>().Publish(SubscriptionStatus.NotSubscribed);
            await _deviceServices.Settings.SetValueAsString("SDX_SUBSCRIPTION_STATUS", SubscriptionStatus.NotSubscribed.ToString());
        }
    }
}
