/*
 * Runs the app's start page. On its first appearance it may demand a device biometric check, then
 * loads the folders or reopens the last folder, and finally follows any startup hint. OnAppearing
 * relies on the hint and skip flag that Initialize reads from the navigation parameters. The
 * constructor subscribes to five aggregator events that turn folder, inbox, sent-package,
 * container and attachment requests into page navigation, and Destroy removes those subscriptions.
 * A failed or unavailable biometric check clears the stored credentials, sets the biometric state
 * to Explicit and sends the user to the identity page, carrying the hint along.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.AppModel;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Xamarin.Forms;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.ViewModels.Models;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class MainPageViewModel : ObrabexViewModelBase, IPageLifecycleAware, IInitialize, IDestructible
    {
        #region Private Fields

        private readonly IAnalyticsService _analyticsService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IEsiTokenService _tokenService;

        /// <summary>
        /// Each event is kept next to its subscription token so UnsubscribeFromEvents can detach
        /// the same handlers it attached.
        /// </summary>
        private AttachFilesEvent _attachFilesEvent;
        private SubscriptionToken _attachFilesToken;
        /// <summary>
        /// Guards Destroy so the unsubscribe calls run at most once.
        /// </summary>
        private bool _destroyed;
        private FolderSelectedEvent _folderSelectedEvent;
        private SubscriptionToken _folderSelectedToken;
        private IFolderViewModel _folderViewModel;
        /// <summary>
        /// Set only after InitAndNavigate finishes. If any earlier await throws, it stays false.
        /// </summary>
        private bool _initialised;
        /// <summary>
        /// Startup hint taken from the navigation parameters. NavigateWithHint acts only on the two
        /// hint types it matches and ignores any other value.
        /// </summary>
        private object _navHint;
        private OpenContainerEvent _openContainerEvent;
        private SubscriptionToken _openContainerToken;
        private OpenInboxEvent _openInboxEvent;
        private SubscriptionToken _openInboxToken;
        private SubscriptionToken _sentPackageFolderSelectedToken;
        private SentPackagesFolderSelectedEvent _sentPackagesFolderSelectedEvent;
        private readonly IDeviceServices _deviceServices;
        private readonly IStringLocalizer _localizer;
        private readonly ILogger _logger;
        /// <summary>
        /// When true, EnforceBioCheck skips the biometric scan and goes straight to
        /// InitAndNavigate.
        /// </summary>
        private bool _hasRecentlyAuthenticated;

        #endregion

        public MainPageViewModel(INavigationService navigationService,
            IFolderViewModel folderViewModel,
            IEventAggregator eventAggregator,
            IAnalyticsService analyticsService,
            IEsiTokenService tokenService,
            IDeviceServices deviceServices,
            IStringLocalizer localizer,
            ILogger logger)
            : base(navigationService)
        {
            FolderViewModel = folderViewModel;
            _analyticsService = analyticsService;
            _tokenService = tokenService;
            _eventAggregator = eventAggregator;
            _deviceServices = deviceServices;
            _localizer = localizer;
            _logger = logger;

            // Subscribing here makes the handlers live before the page appears, and they stay
            // attached until Destroy.
            SubscribeToEvents();
        }

        #region Public Properties

        /// <summary>
        /// Single-slot gate for OnAppearing.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        public IFolderViewModel FolderViewModel
        {
            get => _folderViewModel;
            private set => SetProperty(ref _folderViewModel, value);
        }

        #endregion

        #region Public Methods

        public void Destroy()
        {
            if (!_destroyed)
            {
                UnsubscribeFromEvents();
                _destroyed = true;
            }
        }

        public void Initialize(INavigationParameters parameters)
        {
            // Both values come from the same parameter. If it is missing, the null-conditional and
            // ?? give a null hint and a false flag.
            _navHint = GetParameter<MainPageNavigationInfo>(parameters)?.Hint;
            _hasRecentlyAuthenticated = GetParameter<MainPageNavigationInfo>(parameters)?.SkipRootBioCheck ?? false;
        }

        public async void OnAppearing()
        {
            // WaitAsync(0) does not wait: it returns true only if the slot is free. This class
            // never releases the slot, so only the first OnAppearing gets past this point and
            // later calls do nothing.
            if (await _semaphoreSlim.WaitAsync(0))
            {
                if (_initialised)
                {
                    return;
                }

                // Any biometric state other than Enabled skips the check entirely.
                if (_deviceServices.Settings.GetBioAuthEnabled() == BioAuthState.Enabled)
                {
                    await EnforceBioCheck();
                }
                else
                {
                    await InitAndNavigate();
                }
            }
        }

        #endregion

        #region Initialization And Navigation

        private async Task InitAndNavigate()
        {
            // The analytics task is handed off and not awaited, so startup navigation does not
            // wait for the analytics call.
            ObrabexNotifyTask.Create(async () => { await RaiseAppStartedAnalytics(); });

            // A null Inbox means the folders are not loaded yet. The loading page is shown, the
            // folder view model is initialised with empty mailbox info, and only then is the hint
            // followed.
            if (FolderViewModel.Inbox == null)
            {
                await NavigationService.NavigateAsync("NavigationPage/LoadingPage",
                    CreateNavigationParams<string>("Loading Folders"));
                await FolderViewModel.InitializeAsync(
                    CreateNavigationParams<MailboxNavigationInfo>(
                        new MailboxNavigationInfo(null)));
                if (_navHint != null)
                {
                    await NavigateWithHint();
                }
            }
            else
            {
                // Reopens the folder that was last selected, or the inbox if there is none. For
                // example, a null SelectedFolderNavInfo navigates with InboxNavInfo.
                await OpenMessagePage(FolderViewModel.SelectedFolderNavInfo ?? FolderViewModel.InboxNavInfo);
                if (_navHint != null)
                {
                    await NavigateWithHint();
                }
            }

            _initialised = true;
        }

        private async Task NavigateWithHint()
        {
            // Matches on the hint's runtime type. A null hint or any other type falls through with
            // no navigation.
            switch (_navHint)
            {
                case OpenContainerStartupHint iosHint:
                    await OpenExternalContainer(iosHint);
                    break;
                case AttachFilesStartupHint androidHint:
                    await OpenComposeWithAttachments(androidHint);
                    break;
            }
        }

        private async Task EnforceBioCheck()
        {

            if (_hasRecentlyAuthenticated)
            {
                await InitAndNavigate();
                return;
            }


            // The stored user credentials supply the email for the availability check and are
            // passed on to the identity page on every failure path.
            var creds = await _deviceServices.Credentials.GetCredentials(CredentialType.UserCredentials);
            if (await _deviceServices.DeviceInteraction.IsBioAuthAvailable(creds.Email, true))
            {
                var result = await _deviceServices.DeviceInteraction.PerformBioScan(
                    _localizer.Localize("Obrabex Secure Mail"),
                    _localizer.Localize("Use device authentication to unlock the app."));

                // Three outcomes. Authenticated continues to InitAndNavigate. A Failed status
                // wipes the credentials and goes to login at once. Any other unauthenticated
                // status shows an alert.
                if (!result.Authenticated)
                {
                    if (result.Status == BioAuthenticationResultStatus.Failed)
                    {
                        await RemoveBioAuthenticationAndEsiToken();
                        // The leading slash makes this an absolute Prism navigation, which
                        // replaces the page stack instead of pushing onto it.
                        await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                            CreateNavigationParams(new ObrabexIdentityNavigationInfo(
                                creds,
                                AuthFlags.Landing | AuthFlags.RetryAuth,
                                _navHint)));
                        return;
                    }

                    // Retry calls this method again, so the scan can repeat any number of times.
                    // Login wipes the credentials and navigates via ResetBioAutAndNavigateToLogon.
                    _deviceServices.Messaging.ShowAlert(_localizer.Localize("Device authentication failed"),
                        _localizer.Localize(
                            "It was not possible to use device authentication at this time. Please login with your Obrabex ID and password."),
                        new AlertAction(_localizer.Localize("Retry"), async () =>
                        {
                            await EnforceBioCheck();
                        }),
                        new AlertAction(_localizer.Localize("Login"), ActionType.Destructive, async () =>
                        {
                            await ResetBioAutAndNavigateToLogon(creds);
                        }));

                    // Returns without initialising. What happens next depends on which alert
                    // action the user picks.
                    return;
                }

                await InitAndNavigate();
            }
            else
            {
                // Biometrics are no longer available for this email. The credentials are wiped and
                // logged before the alert, and navigation waits for Dismiss.
                await RemoveBioAuthenticationAndEsiToken();
                _logger.Log(LogEventLevel.Warning,
                    CoreLoggingEventCodes.DeviceUnlockOnStartupFailed,
                    "Bio data has been removed or policy now prevents bio, resetting the app");
                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Device authentication disabled"),
                    _localizer.Localize(
                        "Your device or policy settings no longer allow device authentication. Please login with your Obrabex ID and password."),
                    new AlertAction(_localizer.Localize("Dismiss"), async () =>
                    {
                        await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                            CreateNavigationParams(new ObrabexIdentityNavigationInfo(
                                creds,
                                AuthFlags.Landing | AuthFlags.RetryAuth,
                                _navHint)));
                    }));
            }
        }

        /// <summary>
        /// Does the same as the Failed branch above, plus a warning log entry.
        /// </summary>
        private async Task ResetBioAutAndNavigateToLogon(Credentials creds)
        {
            await RemoveBioAuthenticationAndEsiToken();
            _logger.Log(LogEventLevel.Warning,
                CoreLoggingEventCodes.DeviceUnlockOnStartupFailed,
                "It wasn't possible to use device authentication to unlock the app, so sending back to login");
            await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                CreateNavigationParams(new ObrabexIdentityNavigationInfo(
                    creds,
                    AuthFlags.Landing | AuthFlags.RetryAuth,
                    _navHint)));
        }

        /// <summary>
        /// Deletes both the token and the user credentials, then sets the state to Explicit.
        /// Because that is not Enabled, a later start skips the biometric branch in OnAppearing.
        /// </summary>
        private async Task RemoveBioAuthenticationAndEsiToken()
        {
            _deviceServices.Credentials.DeleteCredentials(CredentialType.EsiToken);
            _deviceServices.Credentials.DeleteCredentials(CredentialType.UserCredentials);
            await _deviceServices.Settings.SetBioAuthEnabled(BioAuthState.Explicit);
        }

        public void OnDisappearing()
        {
        }

        #endregion

        #region Events

        /// <summary>
        /// Every handler navigates with a relative path, so the target is pushed under a new
        /// NavigationPage rather than resetting the stack.
        /// </summary>
        private void SubscribeToEvents()
        {
            _sentPackagesFolderSelectedEvent = _eventAggregator.GetEvent<SentPackagesFolderSelectedEvent>();
            _sentPackageFolderSelectedToken = _sentPackagesFolderSelectedEvent.Subscribe(async () =>
            {
                await NavigationService.NavigateAsync($"NavigationPage/SentPackagesPage");
            });

            _openContainerEvent = _eventAggregator.GetEvent<OpenContainerEvent>();
            _openContainerToken = _openContainerEvent.Subscribe(async hint =>
            {
                await OpenExternalContainer(hint);
            });

            _attachFilesEvent = _eventAggregator.GetEvent<AttachFilesEvent>();
            _attachFilesToken = _attachFilesEvent.Subscribe(async hint =>
            {
                await OpenComposeWithAttachments(hint);
            });

            _openInboxEvent = _eventAggregator.GetEvent<OpenInboxEvent>();
            _openInboxToken = _openInboxEvent.Subscribe(async () => await OpenInbox());


            _folderSelectedEvent = _eventAggregator.GetEvent<FolderSelectedEvent>();
            // The navigation info carried by the event is forwarded unchanged to the messages
            // page.
            _folderSelectedToken = _folderSelectedEvent.Subscribe(async (ni) => await OpenMessagePage(ni));
        }

        private void UnsubscribeFromEvents()
        {
            _sentPackagesFolderSelectedEvent.Unsubscribe(_sentPackageFolderSelectedToken);
            _openContainerEvent.Unsubscribe(_openContainerToken);
            _attachFilesEvent.Unsubscribe(_attachFilesToken);
            _openInboxEvent.Unsubscribe(_openInboxToken);
            _folderSelectedEvent.Unsubscribe(_folderSelectedToken);
        }

        private async Task OpenInbox()
        {
            await OpenMessagePage(FolderViewModel.InboxNavInfo);
        }

        private async Task OpenMessagePage(MenuNavigationInfo navigationInfo)
        {
            var navParams = CreateNavigationParams(navigationInfo);
            await NavigationService.NavigateAsync("NavigationPage/MessagesPage", navParams);
        }

        private async Task OpenComposeWithAttachments(AttachFilesStartupHint hint)
        {
            var navParams = CreateNavigationParams(new ComposeNavigationInfo(hint));
            // Adds the selected folder's info as a second parameter, so the list page under the
            // compose page opens on that folder.
            navParams.Add(CreateNavigationParam(FolderViewModel.SelectedFolderNavInfo));
            await RaiseAttachingFilesAnalytics();

            // Builds a stack that keeps a list page beneath the compose page, for example
            // NavigationPage/SentPackagesPage/ComposePage when a sent-packages folder is selected.
            var nextPage = ListPageSelector();
            await NavigationService.NavigateAsync($"NavigationPage/{nextPage}/ComposePage", navParams);
        }

        private async Task OpenExternalContainer(OpenContainerStartupHint hint)
        {
            // The condition reduces to "not supported or enrolled". Unsupported opens the
            // container. Supported and enrolled opens it. Supported but not enrolled shows the
            // deny popup.
            if ((!_deviceServices.MAMProvider.IsMAMSupported) ||
                (_deviceServices.MAMProvider.IsMAMSupported && _deviceServices.MAMProvider.IsEnrolled))
            {
                var navParams = CreateNavigationParams(new EncryptedEmailContentNavigationInfo(hint));
                navParams.Add(CreateNavigationParam(FolderViewModel.SelectedFolderNavInfo));
                await RaiseOpenContainerAnalytics(hint);

                var nextPage = ListPageSelector();
                await NavigationService.NavigateAsync($"NavigationPage/{nextPage}/EmailContentPage", navParams);
            }
            else
            {
                // Stops a second deny popup from being pushed while one is already shown.
                if (IntuneDenyExternalOpenViewModel.IsPopupDisplayed)
                {
                    return;
                }

                await NavigationService.NavigateAsync("IntuneDenyExternalOpenPopup",
                    CreateNavigationParams(hint));
            }
        }

        private string ListPageSelector()
        {
            // Any null along the chain, or any other folder type, gives MessagesPage.
            return FolderViewModel?.SelectedItem?.Folder?.Type == MailboxFolderType.SentPackages
                ? "SentPackagesPage"
                : "MessagesPage";
        }

        #endregion

        private async Task RaiseAppStartedAnalytics()
        {
            await _analyticsService.RaiseEvent(
                "AppStarted",
                new Dictionary<string, string>
                {
                    {"RefreshTokenStatus", await GetRefreshTokenStatus()},
                });
        }

        private async Task RaiseOpenContainerAnalytics(OpenContainerStartupHint hint)
        {
            // A path that starts with the https scheme is reported as "Hyperlink". Any other path,
            // such as a local file, is reported as "Attachment".
            var openContainerSource = hint.ContainerPath.StartsWith("https://")
                ? "Hyperlink"
                : "Attachment";

            await _analyticsService.RaiseEvent(
                "OpenContainerStartup",
                new Dictionary<string, string>
                {
                    {"OpenContainerSource", openContainerSource}
                });
        }

        private async Task RaiseAttachingFilesAnalytics()
        {
            await _analyticsService
                .RaiseEvent("AttachingFilesStartup", null);
        }

        private async Task<string> GetRefreshTokenStatus()
        {
            try
            {
                // Sends the enum member's name rather than its number. Any exception from the
                // token service reports the NotAvailable name instead, so the analytics call still
                // gets a value.
                return Enum.GetName(typeof(RefreshTokenStatus), await _tokenService.GetRefreshTokenStatus());
            }
            catch (Exception)
            {
                return Enum.GetName(typeof(RefreshTokenStatus), RefreshTokenStatus.NotAvailable);
            }
        }
    }
}
