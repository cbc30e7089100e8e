/*
 * Checks that AnalyticsService adds default properties to each event it forwards to the endpoint.
 * With no subscription, the status reads NotSubscribed and both flag properties read False. The
 * event's own Platform value is kept over any default, and seven properties reach the endpoint in
 * all.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Services.TestServices;
using Plugin.InAppBilling;
using Prism.Events;
using Xunit;

namespace Obrabex.Mobile.Mail.Services.Tests
{
    public class AnalyticsTests
    {
        [Fact]
        public async Task AnalyticsEventsCarryTheDefaultPropertiesUnlessTheEventSetsThem()
        {
            var billing = new InAppBillingImplementation();
            var device = new TestDevice();
            var endpoint = new TestAnalytics();
            var subscriptions = new SubscriptionService(billing, new SalesforceConnectorService(billing), device, new TestLogger(), new EventAggregator());
            var analytics = new AnalyticsService(endpoint, device, subscriptions, new TestAccountServices());

            await analytics.RaiseEvent("Opened", "Platform", "Launcher");

            // The endpoint double records a name and a property dictionary per call; Single
            // requires that the service forwarded exactly one event.
            var (name, properties) = Assert.Single(endpoint.Events);
            Assert.Equal("Opened", name);
            Assert.Equal("Launcher", properties["Platform"]);
            Assert.Equal("NotSubscribed", properties["SubscriptionStatus"]);
            Assert.Equal("False", properties["Intune"]);
            Assert.Equal("False", properties["AccountDeletionRequested"]);
            Assert.Equal(7, properties.Count);
        }
    }
}
