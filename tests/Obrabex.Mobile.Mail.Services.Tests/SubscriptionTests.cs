/*
 * Checks that the subscription status follows the billing plugin's purchases. A purchase attempt
 * that throws leaves the status NotSubscribed; once the billing's purchase list holds a purchased
 * item for the product, the status turns Subscribed and is written to the device settings.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Services.TestServices;
using Plugin.InAppBilling;
using Prism.Events;
using Xunit;

namespace Obrabex.Mobile.Mail.Services.Tests
{
    public class SubscriptionTests
    {
        [Fact]
        public async Task StatusIsUnpaidUntilTheStoreHoldsAPurchase()
        {
            var billing = new InAppBillingImplementation();
            var device = new TestDevice();
            var service = new SubscriptionService(billing, new SalesforceConnectorService(billing), device, new TestLogger(), new EventAggregator());

            Assert.Equal(SubscriptionStatus.NotSubscribed, await service.GetSubscriptionStatus());
            // Here the purchase attempt ends in InAppBillingPurchaseException and does not change
            // the status.
            await Assert.ThrowsAsync<InAppBillingPurchaseException>(() => service.PurchaseProduct("com.obrabex.switchdroid.ebs_e1"));
            Assert.Equal(SubscriptionStatus.NotSubscribed, await service.GetSubscriptionStatus());

            // The purchase is put straight into the billing's list, without going through
            // PurchaseProduct.
            billing.Purchases.Add(new InAppBillingPurchase { ProductId = "com.obrabex.switchdroid.ebs_e1", PurchaseToken = "token-1", State = PurchaseState.Purchased });

            Assert.Equal(SubscriptionStatus.Subscribed, await service.GetSubscriptionStatus());
            // The status is also kept in the settings, as its name in text.
            Assert.Equal("Subscribed", device.Settings.GetValueAsString("SDX_SUBSCRIPTION_STATUS"));
        }
    }
}
