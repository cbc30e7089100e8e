using Obrabex.Mobile.Mail.Services.TestServices;
using Prism.Events;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>The Exchange sign-in page over the app's test services.</summary>
    public class ExchangeCredentialsTests
    {
        [Fact]
        public void The_server_comes_from_managed_configuration()
        {
            var device = new TestDevice();
            var events = new EventAggregator();

            var page = new ExchangeCredentialsViewModel(new TestNavigation(), device, new TestLogger(), new TestLocalizer(), new TestMailboxProvider(events, device), events);

            Assert.Equal("https://exchange.com", page.Server); // SDX_EXCHANGE_SERVER in the test settings
        }
    }
}
