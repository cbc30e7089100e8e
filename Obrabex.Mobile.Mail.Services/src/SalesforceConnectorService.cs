/*
 * Both public calls go through GetPurchases, which connects to the store, reads the subscription
 * purchases and disconnects in finally. Each call therefore makes a full connect, query and
 * disconnect round. PostReceipt sends nothing anywhere; it only checks the receipt against the
 * purchase tokens.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Services
{
    /// <summary>
    /// Checks receipts and the subscription status against the purchases that the app store holds
    /// </summary>
    public class SalesforceConnectorService : ISalesforceConnectorService
    {
        private readonly IInAppBilling _inAppBilling;

        public SalesforceConnectorService(IInAppBilling inAppBilling)
        {
            _inAppBilling = inAppBilling;
        }

        public async Task<bool> PostReceipt(string receipt, string distributor)
        {
            var purchases = await GetPurchases();

            // A receipt passes only when it equals the token of a purchased subscription; a
            // mismatch throws with BadRequest instead of returning false, so this method never
            // returns false.
            if (!purchases.Any(p => p.PurchaseToken == receipt))
                throw new SalesForceConnectorException(HttpStatusCode.BadRequest, "The receipt does not match a purchase");

            return true;
        }

        public async Task<SubscriptionStatus> GetSubscriptionStatus()
        {
            var purchases = await GetPurchases();

            // A single purchased subscription is enough for Subscribed; only Subscribed or
            // NotSubscribed come from here.
            return purchases.Any() ? SubscriptionStatus.Subscribed : SubscriptionStatus.NotSubscribed;
        }

        private async Task<List<InAppBillingPurchase>> GetPurchases()
        {
            try
            {
                // A failed connect throws with ServiceUnavailable, and the finally block still
                // runs DisconnectAsync.
                if (!await _inAppBilling.ConnectAsync(true))
                    throw new SalesForceConnectorException(HttpStatusCode.ServiceUnavailable, "Unable to connect to the store");

                var purchases = await _inAppBilling.GetPurchasesAsync(ItemType.Subscription);

                // Purchases in any state other than Purchased are dropped.
                return purchases.Where(p => p.State == PurchaseState.Purchased).ToList();
            }
            finally
            {
                // Runs on success and on every exception, so no connection stays open after a
                // call.
                await _inAppBilling.DisconnectAsync();
            }
        }
    }
}
