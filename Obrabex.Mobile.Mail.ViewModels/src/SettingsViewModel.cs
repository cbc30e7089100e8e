/*
 * Backs the mail app's settings screen. It shows the app version, cache size, account and mailbox
 * credentials, last policy sync, subscription status, biometric state and MAM enrollment, and
 * exposes commands for the actions on that screen. The constructor builds the commands and then
 * subscribes to event aggregator events that refresh parts of the view. Initialize loads account
 * details once per instance, while OnNavigatedTo refreshes the changeable data on every forward
 * navigation. Work running off the UI thread sets bound properties through IMainThread. Sign-out
 * runs the static Logout teardown, and a cache clear is reported to other views only when the page
 * is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.AppModel;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Essentials.Interfaces;
using SubscriptionState = Obrabex.Mobile.Mail.Common.Models.SubscriptionStatus;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// Prism calls OnDisappearing through IPageLifecycleAware and Destroy through IDestructible;
    /// NavInfo, typed as SettingsNavigationInfo, supplies the folder view model id that Destroy
    /// publishes.
    /// </summary>
    public class SettingsViewModel : ObrabexAsyncNavViewModel<SettingsNavigationInfo>, IPageLifecycleAware, IDestructible
    {
        private readonly IAnalyticsService _analyticsService;
        private readonly IAppSettings _appSettings;
        private readonly IEsiAccountServices _esiAccountServices;

        private readonly IMailEncryptionService _encryptionServices;
        private readonly IEventAggregator _eventAggregator;
        private readonly IFeatureManager _featureManager;
        private readonly IMailboxProvider _mailboxProvider;
        private readonly IMainThread _mainThread;
        private readonly ISubscriptionService _subscriptionService;
        private readonly IEsiTokenService _tokenService;
        /// <summary>
        /// Set to true by RaiseSettingsActionAnalyticsEvent and reset at the end of OnNavigatedTo,
        /// so OnDisappearing can tell whether any tracked action ran during this visit.
        /// </summary>
        private bool _actionPerformed;
        private string _appVersion;
        private long _cacheSize;
        private bool _canSendDirectly;
        private DelegateCommand _clearCacheCommand;
        private DelegateCommand _configureMailboxCommand;
        private string _esiServer;

        private string _esiUsername;
        private string _exchangeServer;
        private string _exchangeUsername;
        private bool _hasSubscription;
        /// <summary>
        /// Makes Initialize run its loading only once; AppSignOut clears it so a later Initialize
        /// loads the account details again.
        /// </summary>
        private bool _initialised;
        private bool _canRequestDeletion;
        private bool _isLoadingPolicy;
        private bool _isLoadingSubscriptionStatus;
        private bool _isReaderMode;
        private bool _showBioAuthSwitch;
        private bool _isBioAuthEnabled;
        private DateTime? _lastPolicySync;
        private SubscriptionToken _mailboxConfiguredEvent;
        private string _mailProvider;
        private SubscriptionToken _mamSignedInEventToken;
        private DelegateCommand _mamSignInCommand;
        private string _mamUserName;
        private DelegateCommand _openLegalHubCommand;
        private DelegateCommand _openSubscriptionCommand;
        private bool _showEsiCreds;
        private bool _showMailboxDetails;
        private bool _showMailboxServer;
        private bool _signingOut;
        /// <summary>
        /// Set once the cache has been cleared; Destroy reads it to publish CachedClearedEvent a
        /// single time and then clears it.
        /// </summary>
        private bool _requiresReload;
        private bool _showAddMailbox;
        private bool _showMAMSignIn;
        private DelegateCommand _signOutCommand;
        private string _subscriptionStatus;
        /// <summary>
        /// Starts as true, so the subscription section is visible until UpdateSubscriptionStatus
        /// finds the IAP feature disabled.
        /// </summary>
        private bool _showSubscriptionSection = true;
        private SubscriptionToken _subscriptionUpdatedEvent;
        private SubscriptionToken _disableBioEvent;
        private SubscriptionToken _enableBioEvent;
        private DelegateCommand _syncPoliciesCommand;
        private DelegateCommand _updateSubscriptionStatusCommand;
        private DelegateCommand _viewHelpPage;
        private DelegateCommand _showBioPopup;
        private DelegateCommand _accountDeletionCommand;
        private SubscriptionToken _accountDeletionEvent;

        public SettingsViewModel(IDeviceServices deviceService,
            IMailEncryptionService encryptionServices,
            IStringLocalizer localizer,
            IMailboxProvider mailboxProvider,
            IEsiTokenService tokenService,
            IAppSettings appSettings,
            ILogger logger,
            IEventAggregator eventAggregator,
            INavigationService navigationService,
            ISubscriptionService subscriptionService,
            IAnalyticsService analyticsService,
            IFeatureManager featureManager,
            IMainThread mainThread,
            IEsiAccountServices esiAccountServices) : base(
            navigationService, deviceService, logger, localizer)
        {
            _appSettings = appSettings;
            _encryptionServices = encryptionServices;
            _mailboxProvider = mailboxProvider;
            _eventAggregator = eventAggregator;
            _tokenService = tokenService;
            _subscriptionService = subscriptionService;
            _analyticsService = analyticsService;
            _featureManager = featureManager;
            _mainThread = mainThread;
            _esiAccountServices = esiAccountServices;

            // Exposed as a public property, and every navigation command and sign-out path
            // navigates through it.
            NavigationService = navigationService;


            // Commands are created before the event subscriptions, because handlers and setters
            // such as LastPolicySync touch the command fields.
            SetupCommands();

            SubscribeToEvents();
        }

        public string AppVersion
        {
            get => _appVersion;
            set => SetProperty(ref _appVersion, value);
        }

        public long CacheSizeBytes
        {
            get => _cacheSize;
            set => SetProperty(ref _cacheSize, value);
        }

        public bool CanSendDirectly
        {
            get => _canSendDirectly;
            private set => SetProperty(ref _canSendDirectly, value);
        }

        public bool CanRequestDeletion
        {
            get => _canRequestDeletion;
            set => SetProperty(ref _canRequestDeletion, value);
        }

        public ICommand ClearCache => _clearCacheCommand;

        public ICommand ConfigureMailbox => _configureMailboxCommand;

        public string ESIServer
        {
            get => _esiServer;
            set => SetProperty(ref _esiServer, value);
        }

        public string ESIUsername
        {
            get => _esiUsername;
            set => SetProperty(ref _esiUsername, value);
        }

        public bool HasSubscription
        {
            get => _hasSubscription;
            set => SetProperty(ref _hasSubscription, value);
        }

        public bool IsLoadingPolicy
        {
            get => _isLoadingPolicy;
            set => SetProperty(ref _isLoadingPolicy, value);
        }

        public bool IsLoadingSubscriptionStatus
        {
            get => _isLoadingSubscriptionStatus;
            set => SetProperty(ref _isLoadingSubscriptionStatus, value);
        }

        public bool IsReaderMode
        {
            get => _isReaderMode;
            private set => SetProperty(ref _isReaderMode, value);
        }

        public bool IsSigningOut
        {
            get => _signingOut;
            set => SetProperty(ref _signingOut, value);
        }

        public bool ShowBioAuthSwitch
        {
            get => _showBioAuthSwitch;
            set => SetProperty(ref _showBioAuthSwitch, value);
        }

        public bool IsBioAuthEnabled
        {
            get => _isBioAuthEnabled;
            set => SetProperty(ref _isBioAuthEnabled, value);
        }

        public DateTime? LastPolicySync
        {
            get => _lastPolicySync;
            set
            {
                SetProperty(ref _lastPolicySync, value);
                // The sync command stays disabled for five seconds after the last sync time.
                // ObservesProperty re-checks it as soon as the value changes, while the window is
                // still closed. This delayed raise re-checks it once the five seconds have passed.
                Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(task => { _syncPoliciesCommand.RaiseCanExecuteChanged(); });
            }
        }

        public string MailProvider
        {
            get => _mailProvider;
            set => SetProperty(ref _mailProvider, value);
        }

        public string MailServer
        {
            get => _exchangeServer;
            set => SetProperty(ref _exchangeServer, value);
        }

        public string MailUsername
        {
            get => _exchangeUsername;
            set => SetProperty(ref _exchangeUsername, value);
        }

        public ICommand MAMSignIn => _mamSignInCommand;

        public string MAMUserName
        {
            get => _mamUserName;
            private set => SetProperty(ref _mamUserName, value);
        }

        public INavigationService NavigationService { get; set; }

        public ICommand OpenLegalHub => _openLegalHubCommand;

        public ICommand OpenSubscription => _openSubscriptionCommand;

        public bool ShowAddMailbox
        {
            get => _showAddMailbox;
            set => SetProperty(ref _showAddMailbox, value);
        }

        public bool ShowESICreds
        {
            get => _showEsiCreds;
            set => SetProperty(ref _showEsiCreds, value);
        }

        public bool ShowMailboxDetails
        {
            get => _showMailboxDetails;
            set => SetProperty(ref _showMailboxDetails, value);
        }

        public bool ShowMailboxServer
        {
            get => _showMailboxServer;
            set => SetProperty(ref _showMailboxServer, value);
        }

        /// <summary>
        /// Read from the MAM provider on every get and raises no change notification.
        /// </summary>
        public bool ShowMAMAccountDetails => DeviceServices.MAMProvider.IsMAMSupported;

        public bool ShowMAMSignIn
        {
            get => _showMAMSignIn;
            private set => SetProperty(ref _showMAMSignIn, value);
        }

        public bool ShowSubscriptionSection
        {
            get => _showSubscriptionSection;
            set => SetProperty(ref _showSubscriptionSection, value);
        }

        public ICommand SignOut => _signOutCommand;

        public ICommand OpenChangeLog { get; set; }

        public string SubscriptionStatus
        {
            get => _subscriptionStatus;
            set => SetProperty(ref _subscriptionStatus, value);
        }

        public ICommand SyncPolicies => _syncPoliciesCommand;

        public ICommand UpdateSubscription => _updateSubscriptionStatusCommand;

        public ICommand ViewHelpPage => _viewHelpPage;

        public ICommand ShowBioPopupCommand => _showBioPopup;

        public ICommand AccountDeletionCommand => _accountDeletionCommand;

        public void Destroy()
        {
            if (_requiresReload)
            {
                _requiresReload = false;
                // Tells subscribers that the cache was cleared from settings, carrying the folder
                // view model id from the navigation info.
                _eventAggregator.GetEvent<CachedClearedEvent>().Publish(NavInfo.FolderViewModelId);
            }
        }


        public void OnAppearing()
        {
        }

        /// <summary>
        /// Raises the close analytics event tagged "Action Performed" or "Viewed Only", based on
        /// _actionPerformed. Being async void, any failure here is not observed by the caller.
        /// </summary>
        public async void OnDisappearing()
        {
            await _analyticsService.RaiseEvent("SettingsClosed",
                new Dictionary<string, string>
                { {"SettingsActionPerformed", _actionPerformed
                        ? "Action Performed"
                        : "Viewed Only"}
                }
            );
        }

        private void SetupCommands()
        {
            _clearCacheCommand = new DelegateCommand(async () =>
            {
                try
                {
                    // Sign-out passes true to ClearCache on the same active mailbox; this command
                    // passes false.
                    _mailboxProvider.GetActiveMailbox().ClearCache(false);
                    // Only reached when ClearCache did not throw, so a failed clear never triggers
                    // the reload notice in Destroy.
                    _requiresReload = true;
                    // Recomputes the displayed size, so the user sees the effect at once.
                    await GetCacheSizeAsync();
                    await RaiseSettingsActionAnalyticsEvent("Clear Cache");
                }
                catch (Exception ex)
                {
                    // Any failure in the steps above ends here with a log entry and a dismissible
                    // alert, and the command itself never throws.
                    Logger.FailedClearingAppCache(ex);
                    DeviceServices.Messaging.ShowAlert(Localizer.Localize("Failed clearing cache"),
                        Localizer.Localize("There was a problem clearing the apps cache."),
                        new(Localizer.Localize("Dismiss")));
                }
            });
            _syncPoliciesCommand = new DelegateCommand(async () => { await Synchronize(); }, () =>
            {
                // Enabled only when no sync is running, a sync time is known and more than five
                // seconds have passed. Example: with LastPolicySync at 10:00:00, a check at
                // 10:00:03 gives false and one at 10:00:06 gives true. A null time keeps the
                // command disabled.
                if (!IsLoadingPolicy && LastPolicySync is not null)
                {
                    return !(DateTime.UtcNow <= LastPolicySync.GetValueOrDefault().AddSeconds(5));
                }

                return false;
            }).ObservesProperty(() => IsLoadingPolicy)
                .ObservesProperty(() => LastPolicySync);
            // Disabled while a sign-out is in progress, re-checked whenever IsSigningOut changes.
            _signOutCommand = new DelegateCommand(OnSignOut, () => !IsSigningOut)
                .ObservesProperty(() => IsSigningOut);
            _openLegalHubCommand = new DelegateCommand(async () =>
            {
                await NavigationService.NavigateAsync("LegalHubPage", null, false, false);
            });
            _openSubscriptionCommand = new DelegateCommand(async () =>
            {
                // Offline taps show an offline alert instead of opening the subscription page.
                if (DeviceServices.Settings.HasInternetConnectivity())
                {
                    await NavigationService.NavigateAsync("SubscriptionPage");
                }
                else
                {
                    DeviceServices.Messaging.ShowOfflineAlert(Localizer,
                        Localizer.Localize("Unable to subscribe"));
                }
            });
            _updateSubscriptionStatusCommand = new DelegateCommand(async () =>
            {
                // Passing true makes offline state, service errors and token expiry visible to the
                // user as alerts or the session-expired flow.
                await FetchSubscriptionStatusFromService(true);
            });
            _configureMailboxCommand = new DelegateCommand(async () =>
            {
                await NavigationService.NavigateAsync("ConfigureMailboxPage");
                await RaiseSettingsActionAnalyticsEvent("Add Mailbox");
            });
            _viewHelpPage = new DelegateCommand(async () =>
            {
                await RaiseSettingsActionAnalyticsEvent("Help Page");
                await NavigationService.NavigateAsync("HelpPage");
            });
            // Runs synchronously; the MAM provider drives the rest of the sign-in, and
            // MAMSignedInEvent later reloads the account section.
            _mamSignInCommand = new DelegateCommand(SignIntoMAM);

            OpenChangeLog = new DelegateCommand(async () =>
            {
                await NavigationService.NavigateAsync("ChangelogPage");
                await RaiseSettingsActionAnalyticsEvent("Changelog");
            });
            _showBioPopup = new DelegateCommand(async () =>
            {
                // Toggles by current state: if biometrics are enabled it opens the disable popup,
                // otherwise the enable popup with the ESI username and server. The results come
                // back as DisableBioEvent or EnabledBioEvent.
                if (IsBioAuthEnabled)
                {
                    await NavigationService.NavigateAsync("DisableBioPopup");
                    return;
                }

                await NavigationService.NavigateAsync("InAppEnableBioPopup", CreateNavigationParams(
                    new EnableBioNavigationInfo(_esiUsername, string.Empty, _esiServer, "")));
            });
            // Passes the current CanRequestDeletion value to the popup, which reports its outcome
            // back through AccountDeletionEvent.
            _accountDeletionCommand = new DelegateCommand(async () => { await NavigationService.NavigateAsync("RequestAccountDeletionPopup", CreateNavigationParams(CanRequestDeletion)); });
        }

        private void SubscribeToEvents()
        {
            _subscriptionUpdatedEvent = _eventAggregator.GetEvent<SubscriptionUpdatedEvent>()
                .Subscribe(OnSubscriptionUpdated);

            // A newly configured mailbox and a completed MAM sign-in both rebuild the account
            // section from stored settings and credentials.
            _mailboxConfiguredEvent = _eventAggregator.GetEvent<MailboxConfiguredEvent>().Subscribe(async () => await ConfigureAccountSettings());

            _mamSignedInEventToken = _eventAggregator.GetEvent<MAMSignedInEvent>().Subscribe(async () => await ConfigureAccountSettings());

            _disableBioEvent = _eventAggregator.GetEvent<DisableBioEvent>().Subscribe(async () =>
            {
                await RaiseSettingsActionAnalyticsEvent("Disable Bio");
                IsBioAuthEnabled = false;
            });
            _enableBioEvent = _eventAggregator.GetEvent<EnabledBioEvent>().Subscribe(async () =>
            {
                await RaiseSettingsActionAnalyticsEvent("Enabled Bio");
                IsBioAuthEnabled = true;
            });

            // A true payload means a deletion was requested, so further requests are disabled;
            // false means it was cancelled, which enables requests again.
            _accountDeletionEvent = _eventAggregator.GetEvent<AccountDeletionEvent>().Subscribe(async (deletionRequested) =>
            {
                await RaiseSettingsActionAnalyticsEvent(deletionRequested ? "Requested Account Deletion" : "Cancelled Account Deletion");
                CanRequestDeletion = !deletionRequested;
            });
        }

        private void SignIntoMAM()
        {
            // Records where the sign-in was started from, then hands over to the MAM provider's
            // login and enrollment flow.
            _analyticsService.RaiseEvent("UserInvokedIntuneSignIn", "UserInvokedSignInSource", "Settings");
            DeviceServices.MAMProvider.LoginAndEnrollAccount();
        }

        private async Task Synchronize()
        {
            try
            {
                // Setting IsLoadingPolicy disables the sync command through ObservesProperty for
                // as long as the sync runs.
                _mainThread.BeginInvokeOnMainThread(() => IsLoadingPolicy = true);
                await _encryptionServices.Synchronize(true);
                // Called without shouldSync, so a still-missing sync time cannot start another
                // Synchronize from here.
                await UpdateLastSyncTime();
                await RaiseSettingsActionAnalyticsEvent("Refresh Policies");
            }
            catch (TokenExpiredException)
            {
                // An expired token leaves the page and offers to sign in again instead of showing
                // the generic policy error.
                await HandleTokenExpiredException();
            }
            catch (Exception)
            {
                DeviceServices.Messaging.ShowAlert(Localizer.Localize("Failed updating policy"),
                    Localizer.Localize("There was a problem connecting to the Obrabex Policy server."),
                    new(Localizer.Localize("Dismiss")));
            }
            finally
            {
                // Runs on success and failure alike, so the spinner and the command's disabled
                // state never stay stuck.
                _mainThread.BeginInvokeOnMainThread(() => IsLoadingPolicy = false);
            }
        }

        /// <summary>
        /// Loads the app version and account section only on the first call; later calls do nothing
        /// until AppSignOut resets _initialised.
        /// </summary>
        public async void Initialize()
        {
            if (!_initialised)
            {
                _initialised = true;
                ShowAppDetails();
                await ConfigureAccountSettings();
            }
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Returning to this page, for example from the biometric or deletion popups, skips the
            // refresh. Null parameters count as a forward navigation.
            if (parameters?.GetNavigationMode() == NavigationMode.Back) return;
            await UpdateAccountDeletionStatus();
            await GetCacheSizeAsync();
            // With shouldSync true, a missing last sync time starts a background policy sync.
            await UpdateLastSyncTime(true);
            await UpdateSubscriptionStatus();
            await SetBioAuthVisible();
            await _analyticsService.RaiseEvent("SettingsOpened", null);
            // Reset after the refresh, so that only actions taken while the page is open are
            // reported on close.
            _actionPerformed = false;
        }

        private async Task UpdateAccountDeletionStatus()
        {
            var deletionRequested = await _esiAccountServices.GetAccountDeletionStatus();
            // Any returned deletion status, whatever its value, means a request already exists;
            // only a null result allows a new request.
            CanRequestDeletion = !deletionRequested.HasValue;
        }

        private async Task SetBioAuthVisible()
        {
            try
            {
                // The switch is hidden when the refresh token is an SSO token; otherwise it
                // depends on the device offering biometrics for the ESI username.
                var showSwitch = !await _tokenService.IsSSORefreshToken();
                if (showSwitch)
                {
                    showSwitch = await DeviceServices.DeviceInteraction.IsBioAuthAvailable(ESIUsername);
                }

                ShowBioAuthSwitch = showSwitch;
                // The enabled state comes from stored settings, whether or not the switch is
                // shown.
                IsBioAuthEnabled = DeviceServices.Settings.GetBioAuthEnabled() == BioAuthState.Enabled;
            }
            catch (AccountException)
            {
                // Account errors are treated like an expired session.
                await HandleTokenExpiredException();
            }
        }

        private async Task ConfigureAccountSettings()
        {
            try
            {
                // Cleared first, so mailbox details appear only if the credential lookups below
                // succeed.
                ShowMailboxDetails = false;
                var mailboxType = DeviceServices.Settings.GetMailboxType();
                var mailboxMode = DeviceServices.Settings.GetMailboxMode();
                // With no mailbox set, the app is in reader mode. Adding a mailbox is offered
                // unless the app mode is Reader, and direct sending depends on Direct mode. With a
                // mailbox set, sending is allowed and reader mode follows Direct mode.
                if (mailboxType == MailboxType.NotSet)
                {
                    var appMode = DeviceServices.Settings.GetAppMode();
                    ShowAddMailbox = appMode != ApplicationMode.Reader;
                    IsReaderMode = true;
                    CanSendDirectly = mailboxMode == MailboxMode.Direct;
                }
                else
                {
                    ShowAddMailbox = false;
                    IsReaderMode = mailboxMode == MailboxMode.Direct;
                    CanSendDirectly = true;
                }

                var esiCreds = await DeviceServices.Credentials.GetCredentials(CredentialType.EsiCredentials);
                // For these reference results, default is null, so the section is shown only when
                // credentials were found.
                if (esiCreds != default)
                {
                    ESIServer = esiCreds.Server;
                    ESIUsername = esiCreds.Email;
                    ShowESICreds = true;
                }

                if (mailboxType == MailboxType.Exchange)
                {
                    var mailboxCreds = await DeviceServices.Credentials.GetCredentials(CredentialType.MailCredentials);
                    if (mailboxCreds != default)
                    {
                        MailServer = mailboxCreds.Server;
                        // The Exchange address is run through FormatExchangeUsername before it is
                        // displayed.
                        MailUsername = mailboxCreds.Email.FormatExchangeUsername();
                        ShowMailboxDetails = true;
                        ShowMailboxServer = true;
                        MailProvider = Localizer.Localize("Exchange");
                    }
                }

                // For MSAL, the provider name is shown in the server slot, and ShowMailboxServer
                // is left as it was.
                if (mailboxType == MailboxType.MSAL)
                {
                    var userDetails = await DeviceServices.MSALAuthenticationProvider.GetUserDetails();
                    if (userDetails != default)
                    {
                        MailServer = userDetails.Provider;
                        MailUsername = userDetails.Username;
                        ShowMailboxDetails = true;
                        MailProvider = Localizer.Localize("Office 365");
                    }
                }

                // Runs last, so a MAM user who is not enrolled has ShowAddMailbox forced to false,
                // whatever the mailbox branch set.
                if (DeviceServices.MAMProvider.IsMAMSupported)
                {
                    ConfigureMAMSettings();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(CoreLoggingEventCodes.FailedGettingCredentials, ex,
                    "Failed to get credentails to show on settings view.");
                // On any failure the four text fields read "Unavailable", while the Show flags
                // keep whatever was set before the exception.
                ESIUsername = MailUsername = MailServer = ESIServer = "Unavailable";
            }
        }

        private void ConfigureMAMSettings()
        {
            var isEnrolled = DeviceServices.MAMProvider.IsEnrolled;
            if (isEnrolled)
            {
                ShowMAMSignIn = false;
                MAMUserName = DeviceServices.MAMProvider.EnrolledAccount;
            }
            else
            {
                // Adding a mailbox is hidden until the user signs into MAM.
                ShowAddMailbox = false;
                ShowMAMSignIn = true;
                MAMUserName = Localizer.Localize("You are not signed in");
            }
        }

        private Task GetCacheSizeAsync()
        {
            // Runs the size queries on a worker thread and sets CacheSizeBytes from it. Example: a
            // key cache of 2,000 bytes plus a mailbox cache of 48,000 bytes gives 50,000.
            return Task.Run(() =>
            {
                var keyCacheSize = DeviceServices.Cache.GetKeyCacheSize();
                var mailboxCacheSize = DeviceServices.Cache.GetMailboxCacheSize();

                CacheSizeBytes = keyCacheSize + mailboxCacheSize;
            });
        }

        private async Task UpdateLastSyncTime(bool shouldSync = false)
        {
            var lastSync = await _encryptionServices.GetLastSyncTime();
            if (lastSync != null)
            {
                // Set on the main thread; the LastPolicySync setter then schedules the command's
                // five-second re-check.
                await _mainThread.InvokeOnMainThreadAsync(() => LastPolicySync = lastSync);
            }
            else
            {
                if (shouldSync)
                {
                    // Fire-and-forget through ObrabexNotifyTask, so OnNavigatedTo does not wait
                    // for the network sync.
                    ObrabexNotifyTask.Create(async () => await Synchronize());
                }
            }
        }

        private void OnSignOut()
        {
            // Asks for confirmation first; only the destructive "Sign out" action runs AppSignOut,
            // and Cancel does nothing.
            DeviceServices.Messaging.ShowAlert(Localizer.Localize("Sign out?"),
                Localizer.Localize("All data will be cleared from the device and you will be returned to the sign-in page."),
                new(Localizer.Localize("Sign out"), ActionType.Destruct, AppSignOut),
                new(Localizer.Localize("Cancel"), ActionType.Cancel));
        }

        private void OnSubscriptionUpdated(SubscriptionStatus subscriptionStatus)
        {
            // Event payloads may arrive on any thread, so both the flag and the text are updated
            // on the main thread.
            _mainThread.BeginInvokeOnMainThread(() =>
            {
                SetSubscriptionFlags(subscriptionStatus);
                SetSubscriptionStatusText(subscriptionStatus);
            });
        }

        /// <summary>
        /// Returns at once; the teardown and the final navigation run on a worker task.
        /// </summary>
        public void AppSignOut()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Set from the worker thread; the sign-out command observes it and stays
                    // disabled until the finally block.
                    IsSigningOut = true;
                    await RaiseSettingsActionAnalyticsEvent("Sign Out");
                    // MAM logout happens only for an enrolled account on a supported device, and
                    // before the shared Logout teardown.
                    if (DeviceServices.MAMProvider.IsMAMSupported && DeviceServices.MAMProvider.IsEnrolled)
                    {
                        DeviceServices.MAMProvider.Logout();
                    }

                    await Logout(DeviceServices, _mailboxProvider, _encryptionServices, _tokenService, Logger);
                    // The absolute URI replaces the navigation stack, so the user cannot go back
                    // into the signed-out session.
                    await _mainThread.InvokeOnMainThreadAsync(() => NavigationService.NavigateAsync("/WelcomePage"));
                }
                catch (Exception)
                {
                    // Logout rethrows its failures, and this sends the user to the identity page
                    // instead of the welcome page.
                    await _mainThread.InvokeOnMainThreadAsync(() => NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage"));
                }
                finally
                {
                    IsSigningOut = false;
                    // Lets Initialize load account details again if this instance is reused.
                    _initialised = false;
                }
            });
        }

        private async Task RaiseSettingsActionAnalyticsEvent(string action)
        {
            await _analyticsService.RaiseEvent("SettingsAction",
                new Dictionary<string, string>
                { {"SettingsAction", action}
                }
            );
            // Set only after the analytics call completes; if RaiseEvent throws, the visit is not
            // marked as having an action.
            _actionPerformed = true;
        }

        private async Task UpdateSubscriptionStatus()
        {
            // With the IAP feature off, the section is hidden and no status is read or fetched.
            var iapDisabled = !await _featureManager.IsFeatureEnabled("IAP");
            if (iapDisabled)
            {
                ShowSubscriptionSection = false;
                return;
            }

            // A blank or missing cached value leaves the status as Unknown. The flags then treat
            // it as subscribed, and the text reads "Subscription status unavailable".
            var cachedStatus = DeviceServices.Settings.GetValueAsString("SDX_SUBSCRIPTION_STATUS");
            var subscriptionStatus = SubscriptionState.Unknown;
            if (!string.IsNullOrWhiteSpace(cachedStatus))
            {
                // The cached string is parsed as an enum member name.
                subscriptionStatus = (SubscriptionStatus) Enum.Parse(typeof(SubscriptionStatus), cachedStatus);
            }

            SetSubscriptionFlags(subscriptionStatus);

            SetSubscriptionStatusText(subscriptionStatus);

            // The cached status is shown at once. A silent background fetch then refreshes it when
            // the device is online.
            if (DeviceServices.Settings.HasInternetConnectivity())
            {
                ObrabexNotifyTask.Create(FetchSubscriptionStatusFromService(false));
            }
        }

        /// <summary>
        /// Unknown and Processing count as subscribed, alongside Subscribed. Any value not listed
        /// leaves HasSubscription unchanged.
        /// </summary>
        private void SetSubscriptionFlags(SubscriptionStatus subscriptionStatus)
        {
            switch (subscriptionStatus)
            {
                case SubscriptionState.NotSubscribed:
                case SubscriptionState.Expired:
                    HasSubscription = false;
                    break;
                case SubscriptionState.Unknown:
                case SubscriptionState.Processing:
                case SubscriptionState.Subscribed:
                    HasSubscription = true;
                    break;
            }
        }

        private async Task FetchSubscriptionStatusFromService(bool userInvoked)
        {
            // Uses the non-short-circuit &. Only a user-invoked call shows the offline alert and
            // returns; a background call goes on to query the service.
            if (!DeviceServices.Settings.HasInternetConnectivity() & userInvoked)
            {
                DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localizer.Localize("Failed updating subscription"));
                return;
            }

            try
            {
                // Records token expiry so that HandleTokenExpiredException runs after the inner
                // try, and only for user-invoked calls. Background fetches ignore it.
                var completedWithError = 0;
                SubscriptionStatus status;
                try
                {
                    _mainThread.BeginInvokeOnMainThread(() => IsLoadingSubscriptionStatus = true);
                    status = await _subscriptionService.GetSubscriptionStatus();

                    // Copied to a local before the main-thread closure captures it.
                    var subStatus = status;
                    _mainThread.BeginInvokeOnMainThread(() =>
                    {
                        // If the service says NotSubscribed while the text shows the processing
                        // message, HasSubscription is kept true and the text stays unchanged.
                        if (subStatus == SubscriptionState.NotSubscribed &&
                            SubscriptionStatus == Localizer.Localize(
                                "We are processing your order..."))
                        {
                            HasSubscription = true;
                            return;
                        }

                        SetSubscriptionFlags(subStatus);
                        SetSubscriptionStatusText(subStatus);
                    });
                }
                catch (TokenExpiredException)
                {
                    completedWithError = 1;
                }
                catch (SubscriptionServiceException ex)
                {
                    // Only user-invoked fetches show the alert; the failure is logged in both
                    // cases.
                    if (userInvoked)
                    {
                        DeviceServices.Messaging.ShowAlert(Localizer.Localize("Failed updating subscription"),
                            Localizer.Localize(
                                "There was a problem connecting to the Obrabex subscription server."),
                            new(Localizer.Localize("Dismiss")));
                    }

                    Logger.SubscriptionServiceFetchSubscriptionFailed(ex);
                }

                if (completedWithError is 1 && userInvoked)
                {
                    await HandleTokenExpiredException();
                }
            }
            finally
            {
                // Clears the loading flag after every path, including the early-exit token and
                // service errors.
                _mainThread.BeginInvokeOnMainThread(() => IsLoadingSubscriptionStatus = false);
            }
        }

        private void SetSubscriptionStatusText(SubscriptionStatus subscriptionStatus)
        {
            switch (subscriptionStatus)
            {
                case SubscriptionState.Unknown:
                    SubscriptionStatus = Localizer.Localize("Subscription status unavailable");
                    return;
                case SubscriptionState.NotSubscribed:
                    SubscriptionStatus = Localizer.Localize("You are not currently subscribed");
                    return;
                case SubscriptionState.Processing:
                    SubscriptionStatus = Localizer.Localize("We are processing your order...");
                    return;
                case SubscriptionState.Subscribed:
                    SubscriptionStatus = Localizer.Localize("You are currently subscribed");
                    return;
                case SubscriptionState.Expired:
                    SubscriptionStatus = Localizer.Localize("Your subscription has expired");
                    return;
                // Reached for any enum value not listed above.
                default:
                    SubscriptionStatus = Localizer.Localize("Updating subscription status...");
                    break;
            }
        }

        private async Task HandleTokenExpiredException()
        {
            // Leaves the settings page on the main thread, then waits 100 ms before showing the
            // session-expired alert.
            _mainThread.BeginInvokeOnMainThread(async () => { await NavigationService.GoBackAsync(); });
            await Task.Delay(100);
            // When the user responds, the stored ESI credentials are read again, and the identity
            // page opens with their email and server and a null password. If none are stored,
            // nothing happens.
            DeviceServices.Messaging.ShowSessionExpiredAlert(Localizer, async () =>
            {
                var creds = await DeviceServices.Credentials.GetCredentials(CredentialType.EsiCredentials);
                if (creds is not null)
                {
                    var info = new ObrabexIdentityNavigationInfo(new Credentials(creds.Email, null, creds.Server));
                    await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                        CreateNavigationParams(info));
                }
            });
        }

        /// <summary>
        /// Shared sign-out teardown. It revokes tokens, clears caches, storage, credentials, crypto
        /// state and settings, then re-registers the folder view model. Any failure is logged and
        /// rethrown to the caller.
        /// </summary>
        public static async Task Logout(IDeviceServices deviceServices, IMailboxProvider mailboxProvider,
            IMailEncryptionService encryptionServices, IEsiTokenService tokenService, ILogger logger)
        {
            try
            {
                // Equivalent to "MAM unsupported or enrolled": MSAL tokens are kept only on a
                // MAM-capable device with no enrolled account.
                if (!deviceServices.MAMProvider.IsMAMSupported ||
                    (deviceServices.MAMProvider.IsMAMSupported && deviceServices.MAMProvider.IsEnrolled))
                {
                    await deviceServices.MSALAuthenticationProvider.ClearTokens();
                }

                // The refresh token is logged out before local credentials are deleted below.
                await tokenService.LogoutRefreshToken();
                encryptionServices.ClearSessionToken();
                mailboxProvider.GetActiveMailbox().ClearCache(true);
                deviceServices.Storage.ClearStorage();
                deviceServices.Credentials.DeleteAllCredentials();
                deviceServices.Crypto.Reset();
                // After settings are cleared, FolderViewModel is registered afresh in the
                // container as the singleton for IFolderViewModel.
                await deviceServices.Settings.ClearSettings();
                ((IContainerRegistry)ContainerLocator.Current)
                    .RegisterSingleton<IFolderViewModel, FolderViewModel>();
            }
            catch (Exception e)
            {
                logger.FailedAppSignOut(e);
                // Rethrown so that AppSignOut's catch can send the user to the identity page.
                throw;
            }
        }

        private void ShowAppDetails()
        {
            // The version comes from app settings; Initialize calls this once per instance.
            AppVersion = _appSettings.GetAppVersion();
        }
    }
}
