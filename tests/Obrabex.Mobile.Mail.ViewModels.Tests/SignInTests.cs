/*
 * Three sign-in flows, each checked only through what the view models leave on TestDevice and
 * TestNavigation. The first sign-in on a device with no stored credentials must offer the
 * EnableBioPopup. A failed biometric unlock on the main page must go to the identity page with the
 * ESI server that is stored. A wrong password typed into an input alert must leave the stored
 * ExchangeCredentials password unchanged.
 */
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Events;
using Xamarin.Essentials.Implementation;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>Signing in to ESI and unlocking the app with device authentication.</summary>
    public class SignInTests
    {
        private readonly TestNavigation _navigation = new TestNavigation();

        [Fact]
        public async Task The_first_sign_in_offers_device_authentication()
        {
            // Not signed in, so nothing is stored and this is a first sign-in.
            var device = new TestDevice();
            var signIn = new ObrabexIdentityViewModel(device, _navigation, new TestEsiTokenService(device), new TestLogger(), new TestLocalizer(),
                new TestAccountServices(), new MainThreadImplementation(), new TestAnalytics());
            await signIn.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(new ObrabexIdentityNavigationInfo()));
            signIn.Username = "user@sample.example";
            signIn.Password = "secret";

            signIn.LoginCommand.Execute(null);
            // The login command runs without being awaited, so the test polls until something is
            // navigated to.
            await TestWait.Until(() => _navigation.Navigations.Any());

            Assert.Equal("EnableBioPopup", _navigation.Navigations.Single().Name);
        }

        [Fact]
        public async Task A_failed_unlock_hands_the_sign_in_page_the_esi_server_signed_in_with()
        {
            // Every biometric scan on this device reports Failed.
            var device = new TestDevice { ScanStatus = BioAuthenticationResultStatus.Failed };
            device.Credentials.SetCredentials(CredentialType.ESI, new Credentials("user@sample.example", "token", "https://localhost/cp/"));
            // The Bio entry has a different server string; the test expects the page to receive
            // the ESI entry's server, not this one.
            device.Credentials.SetCredentials(CredentialType.Bio, new Credentials("user@sample.example", "secret", $"https://localhost/cp/_{CredentialType.BioProtected}"));
            // With biometric authentication enabled, OnAppearing attempts the unlock.
            await device.Settings.SetBioAuthEnabled(BioAuthState.Enabled);
            var main = new MainPageViewModel(_navigation, null, new EventAggregator(), new TestAnalytics(), new TestEsiTokenService(device), device,
                new TestLocalizer(), new TestLogger());

            main.OnAppearing();
            await TestWait.Until(() => _navigation.Navigations.Any());

            var (name, parameters) = _navigation.Navigations.Single();
            Assert.Equal("/NavigationPage/ObrabexIdentityPage", name);
            Assert.Equal("https://localhost/cp/", parameters.Select(p => p.Value).OfType<ObrabexIdentityNavigationInfo>().Single().Credentials.Server);
        }

        [Fact]
        public async Task A_wrong_exchange_password_typed_at_the_prompt_is_not_stored()
        {
            var device = new TestDevice().SignedIn();
            // "old" is the password that must survive the wrong entry.
            device.Credentials.SetCredentials(CredentialType.ExchangeCredentials, new Credentials("user@sample.example", "old", "localhost"));
            var authenticate = new AuthenticateViewModel(_navigation, new TestEncryptionServices(device),
                new FixedMailboxProvider(new PasswordCheckingMailbox(device, "right")), new TestLocalizer(), new TestLogger(), device,
                new TestAccountServices(), new TestEsiTokenService(device));
            await authenticate.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(
                new AuthenticateNavigationInfo(CredentialType.ExchangeCredentials)));

            authenticate.OnAppearing();
            // The prompt is shown asynchronously, so the test waits until an input callback has
            // been captured.
            await TestWait.Until(() => device.InputCallback != null);
            device.InputCallback("wrong");
            // Each alert adds its title, so a count of two means the "Update Password" prompt has
            // come back after the rejected entry.
            await TestWait.Until(() => device.Alerts.Count(a => a == "Update Password") == 2);
            // A short extra wait, so that a store write coming after the second prompt would
            // already have landed before the check.
            await Task.Delay(200);

            Assert.Equal("old", (await device.Credentials.GetCredentials(CredentialType.ExchangeCredentials)).Password);
        }

        /// <summary>An Exchange mailbox that takes only the one password.</summary>
        private class PasswordCheckingMailbox : TestMailbox, IMailbox
        {
            private readonly string _password;

            public PasswordCheckingMailbox(TestDevice device, string password) : base(new EventAggregator(), device) => _password = password;

            /// <summary>
            /// A null credential gives a null Password and is rejected like any other mismatch.
            /// Re-listing IMailbox routes interface calls to this method instead of the base one.
            /// </summary>
            public new Task ValidateCredentials(Credentials credsToTest) => credsToTest?.Password == _password
                ? Task.CompletedTask
                : Task.FromException(new CredentialException(14, "Access to the mailbox is unauthorised."));
        }
    }
}
