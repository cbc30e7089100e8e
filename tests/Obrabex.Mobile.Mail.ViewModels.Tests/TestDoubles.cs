/*
 * Test doubles the view-model tests pass in place of device, storage, navigation, analytics,
 * localization, logging, lifetime and mailbox services. TestDevice implements the device
 * interfaces itself and returns itself for crypto, keyboard, messaging and interaction. As a
 * result, one object records alert titles, two-button alert actions and the last input callback,
 * and tests drive dialogs by invoking those. TestNavigation records forward and back navigations
 * instead of changing pages, and AsBack makes parameters read as a back navigation. Several device
 * services are null and several members throw NotSupportedException, so a path that reaches them
 * fails the test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.Services.TestServices;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>The device as the view models see it: the app's own test settings and credentials, no MAM, alerts recorded,
    /// a biometric sensor whose scans end in <see cref="ScanStatus"/>.</summary>
    internal class TestDevice : IDeviceServices, IDeviceMessaging, IKeyboard, IDeviceCrypto, IDeviceInteraction
    {
        public IDeviceSettings Settings { get; } = new TestDeviceSettings();
        public TestStorage Storage { get; } = new TestStorage();
        /// <summary>
        /// Explicit implementation, so tests see TestStorage with its Cleared flag while
        /// IDeviceServices callers see IDeviceStorage.
        /// </summary>
        IDeviceStorage IDeviceServices.Storage => Storage;
        public IDeviceCrypto Crypto => this;
        public IKeyboard Keyboard => this;
        public ICredentialStore Credentials { get; } = new MemoryCredentialStore();
        public IDeviceMessaging Messaging => this;
        /// <summary>
        /// AttachmentHandler, Cache, Notifications and Contacts are null, so view-model code that
        /// dereferences them fails under these tests.
        /// </summary>
        public IAttachmentHandler AttachmentHandler => null;
        public IDeviceCache Cache => null;
        public IDeviceInteraction DeviceInteraction => this;
        public IMSALAuthenticationProvider MSALAuthenticationProvider { get; } = new TestMSALAuthProvider();
        public INotificationHandler Notifications => null;
        public IContactStore Contacts => null;
        public IMAMProvider MAMProvider { get; } = new MAMDisabledProvider();

        /// <summary>
        /// Holds titles from ShowAlert and ShowInputAlert, but the message text from
        /// ShowActionSheet.
        /// </summary>
        public List<string> Alerts { get; } = new List<string>();

        /// <summary>
        /// Only two-button alerts add entries here, first button then second. Tests find a button
        /// by its Text and invoke it.
        /// </summary>
        public List<AlertAction> AlertActions { get; } = new List<AlertAction>();

        public bool CryptoReset { get; private set; }

        /// <summary>
        /// PerformBioScan reads this when it is called, so it can be changed between scans.
        /// </summary>
        public BioAuthenticationResultStatus ScanStatus { get; set; } = BioAuthenticationResultStatus.Succeeded;

        /// <summary>Signs a user in, as the credentials the services read.</summary>
        public TestDevice SignedIn()
        {
            // The same user, password and server are stored under both ESI and Unknown, so
            // services reading either type find a signed-in user.
            foreach (var type in new[] { CredentialType.ESI, CredentialType.Unknown })
            {
                Credentials.SetCredentials(type, new Credentials("user@sample.example", "secret", "localhost"));
            }

            // Returns the device itself, so SignedIn can be chained in field initializers.
            return this;
        }

        public void Hide()
        {
        }

        /// <summary>
        /// The one-button action is not recorded, so tests cannot press it.
        /// </summary>
        public void ShowAlert(string title, string message, AlertAction firstButtonAction) => Alerts.Add(title);

        public void ShowAlert(string title, string message, AlertAction firstButtonAction, AlertAction secondButtonAction)
        {
            Alerts.Add(title);
            AlertActions.Add(firstButtonAction);
            AlertActions.Add(secondButtonAction);
        }

        /// <summary>What the last input alert does with the text typed into it.</summary>
        public Action<string> InputCallback { get; private set; }

        public void ShowInputAlert(string title, string message, string dismissText, TextField field, Action<string> callback)
        {
            Alerts.Add(title);
            // Each input alert replaces the callback of the one before, so tests answer the most
            // recent prompt.
            InputCallback = callback;
        }

        public void ShowActionSheet(string title, string message, params AlertAction[] actions) => Alerts.Add(message);

        /// <summary>
        /// Runs the completion at once; recorded alerts and actions are kept.
        /// </summary>
        public void DismissAlerts(Action completionHandler) => completionHandler?.Invoke();

        /// <summary>
        /// Device encryption and decryption are not supported here, so any path that needs them
        /// fails.
        /// </summary>
        public byte[] Encrypt(byte[] data) => throw new NotSupportedException();

        public byte[] Decrypt(byte[] data) => throw new NotSupportedException();

        public void Reset() => CryptoReset = true;

        public bool CanComposeEmail => false;

        public Task ComposeEmail(IMailMessage message) => throw new NotSupportedException();

        /// <summary>
        /// Reports biometrics as available for any username.
        /// </summary>
        public Task<bool> IsBioAuthAvailable(string username, bool ignorePolicyCheckException = false) => Task.FromResult(true);

        public Task<BioAuthenticationResult> PerformBioScan(string title, string reason, bool allowPinFallback = false)
            => Task.FromResult(new BioAuthenticationResult { Status = ScanStatus });

        public Task ViewLogFile(string logFile) => throw new NotSupportedException();
    }

    /// <summary>App storage that only notes being cleared.</summary>
    internal class TestStorage : IDeviceStorage
    {
        /// <summary>
        /// Set by ClearStorage and never reset, so it stays true for the life of the instance.
        /// </summary>
        public bool Cleared { get; private set; }

        public void ClearStorage() => Cleared = true;

        /// <summary>
        /// Reading, inspecting or deleting stored items throws, so these tests do not cover those
        /// paths.
        /// </summary>
        public System.IO.Stream Open(StorageKey key, StorageOpenFlags flags) => throw new NotSupportedException();

        public StorageInfo GetInfo(StorageKey key) => throw new NotSupportedException();

        public void Delete(StorageKey key) => throw new NotSupportedException();

        public string GetStorageLocation(StorageKey key) => throw new NotSupportedException();

        public void DeleteAllCookies()
        {
        }

        public string GetAppStoreReceipt() => null;
    }

    /// <summary>Records where the view model navigates, as the page navigation would take it.</summary>
    internal class TestNavigation : INavigationService
    {
        /// <summary>
        /// Forward navigations, in call order, each with its name and its parameters (null when
        /// NavigateAsync(name) was used).
        /// </summary>
        public List<(string Name, INavigationParameters Parameters)> Navigations { get; } = new List<(string, INavigationParameters)>();

        public List<INavigationParameters> BackNavigations { get; } = new List<INavigationParameters>();

        public Task<INavigationResult> NavigateAsync(string name) => NavigateAsync(name, null);

        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters) => NavigateAsync(name, parameters, null, true);

        /// <summary>
        /// All three overloads end here; the modal and animation flags are ignored.
        /// </summary>
        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            Navigations.Add((name, parameters));
            // Returns a completed task, so callers that await the navigation continue at once.
            return Task.FromResult<INavigationResult>(new NavigationResult(null));
        }

        public Task<INavigationResult> GoBackAsync() => GoBackAsync(null);

        public Task<INavigationResult> GoBackAsync(INavigationParameters parameters)
        {
            // GoBackAsync() with no arguments records a null entry.
            BackNavigations.Add(parameters);
            return Task.FromResult<INavigationResult>(new NavigationResult(null));
        }

        /// <summary>The parameters as the page below receives them when the page navigates back.</summary>
        public static INavigationParameters AsBack(INavigationParameters parameters)
        {
            // NavigationMode is set through reflection on the non-public property that these
            // binding flags find, because view models check it in OnNavigatedTo to tell a return
            // from a new navigation. The parameters object is changed in place and returned.
            typeof(NavigationParameters).GetProperty("NavigationMode", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(parameters, NavigationMode.Back);
            return parameters;
        }
    }

    internal class TestAnalytics : IAnalyticsService
    {
        public List<string> Events { get; } = new List<string>();

        /// <summary>
        /// The property name and value are dropped; only the event name is recorded.
        /// </summary>
        public Task RaiseEvent(string eventName, string propertyName, string propertyValue) => RaiseEvent(eventName);

        public Task RaiseEvent(string eventName, IDictionary<string, string> additionalProperties = null)
        {
            Events.Add(eventName);
            return Task.CompletedTask;
        }
    }

    internal class TestLocalizer : IStringLocalizer
    {
        /// <summary>
        /// Returns the text unchanged, so tests can match alert titles and button texts with the
        /// source strings.
        /// </summary>
        public string Localize(string text) => text;
    }

    internal class TestLogger : ILogger
    {
        public void Log(LogEventLevel level, EventCode code, string message, Exception error = null, bool sendReport = false, params object[] arguments)
        {
        }
    }

    internal class TestLifetime : IMailLifetime
    {
        /// <summary>
        /// Nothing raises this event.
        /// </summary>
        public event EventHandler AppOpened;
    }

    /// <summary>Hands out the one mailbox it is given (none where that is null).</summary>
    internal class FixedMailboxProvider : IMailboxProvider
    {
        private readonly IMailbox _mailbox;

        public FixedMailboxProvider(IMailbox mailbox) => _mailbox = mailbox;

        public IMailbox GetActiveMailbox() => _mailbox;

        /// <summary>
        /// Ignores the mailbox type, so every request gets the one mailbox, or null if none was
        /// given.
        /// </summary>
        public IMailbox GetMailbox(MailboxType mailboxType) => _mailbox;
    }
}
