/*
 * Tests the sign-out path of SettingsViewModel. The test first sets the process-wide
 * ContainerLocator to a DryIoc container holding the mailbox provider, event aggregator and
 * logger. Executing SignOut shows a two-button alert, and the test presses its "Sign out" action
 * through the actions TestDevice records. It then waits for the navigation that sign-out starts
 * without awaiting. After that it checks the welcome page, the removed ESI credentials, the
 * cleared storage, the reset crypto and the container's IFolderViewModel registration.
 */
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using Xamarin.Essentials.Implementation;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>The settings page over the app's test services.</summary>
    public class SettingsTests
    {
        private readonly TestDevice _device = new TestDevice().SignedIn();
        private readonly TestNavigation _navigation = new TestNavigation();
        private readonly EventAggregator _events = new EventAggregator();

        [Fact]
        public async Task Signing_out_clears_the_device_and_returns_to_the_welcome_page()
        {
            var mailboxes = new TestMailboxProvider(_events, _device);
            var container = new DryIocContainerExtension();
            container.RegisterInstance(typeof(IMailboxProvider), mailboxes);
            container.RegisterInstance(typeof(IEventAggregator), _events);
            container.RegisterInstance(typeof(ILogger), new TestLogger());
            // ContainerLocator is static, so this container stays visible to any code in the same
            // process that resolves through it after this test.
            ContainerLocator.SetContainerExtension(() => container);
            var settings = new SettingsViewModel(_device, new TestEncryptionServices(_device), new TestLocalizer(), mailboxes, new TestEsiTokenService(_device), new AppSettings(new ResourceLoader()),
                new TestLogger(), _events, _navigation,
                new SubscriptionService(new TestInAppBilling(_device), new TestSalesforceConnectorService(new TestEsiTicketService(_device)), _device, new TestLogger(), _events),
                new TestAnalytics(), new TestFeatureManager(), new MainThreadImplementation(), new TestAccountServices());

            settings.SignOut.Execute(null);
            // Single() fails if the alert has no "Sign out" action, or has more than one.
            _device.AlertActions.Single(a => a.Text == "Sign out").Invoke();
            await TestWait.Until(() => _navigation.Navigations.Any());

            Assert.Equal("/WelcomePage", _navigation.Navigations.Single().Name);
            // Only the ESI entry is checked; SignedIn also stored an Unknown entry.
            Assert.Null(await _device.Credentials.GetCredentials(CredentialType.ESI));
            Assert.True(_device.Storage.Cleared);
            Assert.True(_device.CryptoReset);
            // After sign-out, the container must resolve IFolderViewModel to a FolderViewModel.
            Assert.IsType<FolderViewModel>(ContainerLocator.Container.Resolve<IFolderViewModel>());
        }
    }
}
