/*
 * Drives a sign-in screen that gets a refresh token in one of three ways: a federated browser
 * sign-in, a typed username and password, or credentials stored behind biometrics. It then picks
 * the next page from the auth flags, the mailbox type or the mobile policy's app mode.
 * InitializeAsync fills in the server and username from navigation credentials or managed
 * configuration, and fills a per-session random secret. OnNavigatedTo clears stored credentials
 * and cookies according to the flags and may start biometric renewal. The continue command asks
 * the account service for a login URI: a URL opens the browser, whose callbacks feed a federation
 * token back in, while an empty URL shows the password form. Both login paths store a token before
 * navigating, and may stop first at a popup that offers to enable biometrics.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials.Interfaces;
using ObrabexExtensions = Obrabex.Mobile.Common.Extensions;
using Extensions = Obrabex.Mobile.Mail.Common.Extensions.Extensions;

using static Obrabex.Mobile.Common.Extensions;
using static Obrabex.Mobile.Mail.Common.CoreLoggingExtensions;
using static Obrabex.Mobile.Mail.Common.Models.ObrabexNotifyTask;
using static Obrabex.Mobile.Mail.ViewModels.BaseViewModels.ObrabexViewModelBase;
using static System.Threading.Tasks.Task;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// Receives browser sign-in callbacks through ILoginCallback. NavInfo, typed by the generic
    /// argument, supplies the saved credentials, the auth flags and the hint that steer every
    /// decision below.
    /// </summary>
    public sealed class ObrabexIdentityViewModel : BaseViewModels.ObrabexAsyncNavViewModel<ObrabexIdentityNavigationInfo>, ILoginCallback
    {
        private readonly IDeviceServices _deviceServices;
        private readonly IStringLocalizer _localizer;
        private readonly Obrabex.Mobile.Common.Contracts.ILogger _logger;
        private readonly INavigationService _navigationService;
        private readonly IEsiTokenService _tokenService;
        private readonly IEsiAccountServices _esiAccountServices;
        private readonly DelegateCommand _createAccountCommand;
        private readonly DelegateCommand _loginCommand;
        private readonly DelegateCommand _continueCommand;
        private readonly DelegateCommand _enableEsiCommand;
        private readonly IMainThread _mainThread;
        private readonly IAnalyticsService _analyticsService;

        /// <summary>
        /// Default server, used when neither navigation credentials nor managed configuration
        /// supply one. The constructor may replace it based on the device country code.
        /// </summary>
        private string _server = "switch.esi.example";
        private string _username;
        private string _password;
        private bool _isBusy;
        /// <summary>
        /// Backs ShowLogin. It becomes true when the federated path is unavailable and the password
        /// form must be shown.
        /// </summary>
        private bool _showLoginButton = false;
        /// <summary>
        /// Holds 16 bytes, allocated in the constructor and filled with random bytes in
        /// InitializeAsync. The same bytes go to TryGetLoginUri and to the federation token call,
        /// so both use one value for the session.
        /// </summary>
        private readonly byte[] _secret;
        private string _browserUrl;
        private bool _showBrowser;
        private string _error;
        /// <summary>
        /// Only the EnableCustomEsi command sets this to true, and nothing here sets it back to
        /// false.
        /// </summary>
        private bool _customEsiEnabled = false;

        public ICommand LoginCommand => _loginCommand;
        public ICommand ContinueCommand => _continueCommand;
        public ICommand CreateAccount => _createAccountCommand;
        public ICommand EnableCustomEsi => _enableEsiCommand;

        /// <summary>
        /// Has no backing field, so the Server and Username setters raise its change notification
        /// by name.
        /// </summary>
        public bool CanContinue => _continueCommand.CanExecute();
        public bool CanLogin => _loginCommand.CanExecute();
        /// <summary>
        /// Set in OnNavigatedTo from the auth flags. The logic in this class reads the flags
        /// directly, not this property.
        /// </summary>
        public bool TokenExpired { get; set; }

        public ObrabexIdentityViewModel(IDeviceServices deviceServices, INavigationService navigationService, IEsiTokenService tokenService, Obrabex.Mobile.Common.Contracts.ILogger logger, IStringLocalizer localizer, IEsiAccountServices esiAccountServices, IMainThread mainThread, IAnalyticsService analyticsService) : base(navigationService, deviceServices, logger, localizer)
        {
            _deviceServices = deviceServices;
            _navigationService = navigationService;
            _tokenService = tokenService;
            _logger = logger;
            _localizer = localizer;
            _esiAccountServices = esiAccountServices;
            _mainThread = mainThread;
            _analyticsService = analyticsService;

            // Shows the custom server entry and records an analytics event.
            _enableEsiCommand = new DelegateCommand(() =>
            {
                CustomEsiEnabled = true;
                RaiseAnalytics();
            });

            _createAccountCommand = new DelegateCommand(async () => await createAccount());
            // ObservesProperty makes Prism re-query canContinue whenever these properties raise
            // change notifications. This keeps the button state in step with typing and with
            // IsBusy.
            _continueCommand = new DelegateCommand(TryForwardToWsfed, canContinue).ObservesProperty(() => Server).ObservesProperty(() => Username).ObservesProperty(() => IsBusy);
            // Also observes Password, because canLogin requires a non-empty one.
            _loginCommand = new DelegateCommand(async () => await onLogin(), canLogin).ObservesProperty(() => Server).ObservesProperty(() => Username).ObservesProperty(() => Password).ObservesProperty(() => IsBusy);

            // Runs before InitializeAsync, which falls back to _server. A US default therefore
            // survives unless navigation credentials or managed configuration override it.
            if (_deviceServices.Settings.GetCountryCode() == "US")
            {
                Server = "us1.esi.example";
            }

            // The buffer is only allocated here; InitializeAsync fills it with random bytes.
            _secret = new byte[16];
        }

        private void RaiseAnalytics()
        {
            _analyticsService.RaiseEvent("CustomEsiClicked");
        }

        /// <summary>
        /// Runs the base initialization before reading NavInfo, then sets the fields, then
        /// generates the secret. A failed secret makes initialization throw.
        /// </summary>
        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            await base.InitializeAsync(parameters);

            // set initial values from isolated storage
            Server = NavInfo.Credentials?.Server ?? _server;
            Username = NavInfo.Credentials?.Email ?? _username;
            // Must come after Server and Username, because their setters run ResetView, which
            // empties Password. For example, with no saved credentials this assigns _password,
            // which ResetView has already set to string.Empty.
            Password = NavInfo.Credentials?.Password ?? _password;

            // if we do not have a server from nav info get it from
            // the managed configuration as this wont have done a login yet.
            if (NavInfo.Credentials?.Server == null)
            {
                // Both values stay empty when MAM is supported but the device is not enrolled, so
                // Server and Username keep their earlier values.
                var mobileEsiServer = string.Empty;
                var mobileObrabexId = string.Empty;

                // When MAM is supported, values come from the MAM provider (only if enrolled).
                // Otherwise they come from the platform's managed configuration settings.
                if (DeviceServices.MAMProvider.IsMAMSupported)
                {
                    if (_deviceServices.MAMProvider?.IsEnrolled ?? false)
                    {
                        mobileEsiServer = _deviceServices.MAMProvider.GetConfigValue("SDX_ESI_SERVER");
                        mobileObrabexId = _deviceServices.MAMProvider.GetConfigValue("SDX_OBRABEX_ID");
                    }
                }
                else
                {
                    mobileEsiServer = _deviceServices.Settings.GetManagedConfigValue("SDX_ESI_SERVER");
                    mobileObrabexId = _deviceServices.Settings.GetManagedConfigValue("SDX_OBRABEX_ID");
                }

                // Empty or whitespace-only configuration values are ignored and do not overwrite
                // the earlier defaults.
                if (!string.IsNullOrWhiteSpace(mobileEsiServer))
                {
                    Server = mobileEsiServer;
                }

                if (!string.IsNullOrWhiteSpace(mobileObrabexId))
                {
                    Username = mobileObrabexId;
                }
            }

            // generate secret for use throughout session
            try
            {
                // Fills _secret with a cryptographic random generator. A failure is logged and
                // rethrown, so navigation to this page fails instead of going on with an unfilled
                // secret.
                using var rand = RandomNumberGenerator.Create();
                rand.GetBytes(_secret);
            }
            catch (Exception e)
            {
                _logger.LogError(CoreLoggingEventCodes.UnableToGenerateSecret, e, "Failed to generate security secret");
                throw;
            }
        }

        /// <summary>
        /// Chooses what to delete from the auth flags. With TokenExpired, only the refresh token
        /// goes and the stored credential is kept. With ForceLogin and no TokenExpired, nothing is
        /// deleted. With neither flag, both the refresh token and the credential are removed, and
        /// MSAL tokens are cleared when MAM is unsupported. Cookies are always cleared and the view
        /// reset; biometric renewal may then start.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // A null NavInfo gives false.
            TokenExpired = NavInfo != null && NavInfo.AuthFlags.HasFlag(AuthFlags.TokenExpired);

            if (NavInfo?.AuthFlags.HasFlag(AuthFlags.TokenExpired) == true)
            {
                _deviceServices.Credentials.DeleteCredentials(CredentialType.RefreshToken);
            }
            else if (NavInfo?.AuthFlags.HasFlag(AuthFlags.ForceLogin) != true)
            {
                // keep the ability do delete all creds here to
                // keep support for users that may require it.
                _deviceServices.Credentials.DeleteCredentials(CredentialType.RefreshToken);
                _deviceServices.Credentials.DeleteCredentials(CredentialType.Credential);

                if (!_deviceServices.MAMProvider.IsMAMSupported)
                {
                    await _deviceServices.MSALAuthenticationProvider.ClearTokens();
                }
            }

            //Cookies must be cleared when LoginPageViewModel is shown to remove possibility of fake account access
            _deviceServices.Storage.DeleteAllCookies();

            // Clears any password, error or busy state left from an earlier visit to the page.
            ResetView();

            // Biometric renewal is tried only when biometrics are enabled and the navigation was
            // caused by an expired token.
            if (ObrabexExtensions.GetBioAuthEnabled(_deviceServices.Settings) == BioAuthState.Enabled &&
                NavInfo?.AuthFlags.HasFlag(AuthFlags.TokenExpired) == true)
            {
                // This delay is for Samsung devices which seem to require time for the biometrics popup / activity to resume.
                if (_deviceServices.Settings.GetDeviceOS() == DeviceOS.Android)
                {
                    // The 1000 ms wait applies only to Android.
                    await Delay(1000);
                }

                await TryBioRefreshTokenRenewal();
            }
        }

        /// <summary>
        /// Also called from the Server and Username setters. Editing either field therefore hides
        /// the password step, clears the error and drops the typed password.
        /// </summary>
        private void ResetView()
        {
            ShowLogin = false;
            IsBusy = false;
            Password = string.Empty;
            Error = null;
        }

        /// <summary>
        /// The parameter receives whether the login was biometric and is passed on as
        /// SkipRootBioCheck. The stored Credential is deleted before the policy lookup. Unmanaged
        /// and ZeroConfig store the app mode plus a Secure mailbox type and go to the main page.
        /// Search stores the app mode and mailbox mode and goes to mailbox configuration. Any other
        /// mode navigates nowhere.
        /// </summary>
        private async Task OpenMode(bool skipRootBioCheck)
        {
            try
            {
                _deviceServices.Credentials.DeleteCredentials(CredentialType.Credential);

                // The policy is looked up by Username alone, so it reflects whatever the user
                // typed or configuration supplied.
                var mobilePolicy = await _esiAccountServices.GetMobilePolicy(Username);
                var appMode = mobilePolicy.EsiAppMode;

                switch (appMode)
                {
                    case ApplicationMode.Unmanaged:
                    case ApplicationMode.ZeroConfig:
                        await _deviceServices.Settings.SetAppMode(mobilePolicy.EsiAppMode);
                        await _deviceServices.Settings.SetMailboxType(MailboxType.Secure);
                        await NavigateToRootPage(skipRootBioCheck);
                        break;
                    case ApplicationMode.Search:
                        await _deviceServices.Settings.SetAppMode(mobilePolicy.EsiAppMode);
                        await _deviceServices.Settings.SetMailboxMode(mobilePolicy.MailboxMode);
                        await ShowEnableBioPopupIfAvailable("ConfigureMailboxPage");
                        break;
                }
            }
            catch (Exception e)
            {
                _logger.FailedToGetMobilePolicies(e, Username);

                var error = _localizer.Localize("The server could not be reached. It is not possible to create an account at this time. Please try again later.");
                // For an AccountException, the generic text is passed in, and the exception's own
                // UI message may replace it.
                if (e is AccountException ae)
                    error = ae.GetUiMessageFromAccountException(error);

                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Failed"), error, new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        /// <summary>
        /// Needs a username that passes IsValidUpn, a non-blank server and no operation in
        /// progress.
        /// </summary>
        private bool canContinue() => Username.IsValidUpn() && !string.IsNullOrWhiteSpace(Server) && !IsBusy;

        /// <summary>
        /// A null Password gives null &gt; 0, which is false, so login stays disabled until at
        /// least one character is entered.
        /// </summary>
        private bool canLogin() => canContinue() && Password?.Length > 0;

        /// <summary>
        /// Checks connectivity first, then sets IsBusy and resolves the login URI on the thread
        /// pool through Task.Run. Every outcome is marshalled back to the main thread before any
        /// bound property changes. When a URL is returned, IsBusy stays true until a browser
        /// callback clears it.
        /// </summary>
        private void TryForwardToWsfed()
        {
            Error = null;

            if (!_deviceServices.Settings.HasInternetConnectivity())
            {
                Error = "Please ensure your device has an active Internet connection and try again.";
                return;
            }

            IsBusy = true;

            Create(Run(() =>
            {
                try
                {
                    // Passes the app redirect URI and the session secret along with the entered
                    // server and username.
                    var serverModel = _esiAccountServices.TryGetLoginUri(Server, Username, new Uri("obrabex://mobile.local"), _secret);

                    //Return to main thread before updating UI
                    _mainThread.BeginInvokeOnMainThread(() =>
                    {
                        // If the resolved server differs, the setter runs ResetView, which sets
                        // IsBusy and ShowLogin to false and clears Error. The assignments in the
                        // branches below must come after it so they are not overwritten.
                        Server = serverModel.AuthenticationServer;

                        // An empty authentication URL means no federated sign-in for this user, so
                        // the password form is shown.
                        if (string.IsNullOrEmpty(serverModel.AuthenticationUrl))
                        {
                            //If fail - revert to non-wsfed login

                            _logger.UsingNormalLoginMethod();

                            ShowLogin = true;
                            IsBusy = false;
                        }
                        else
                        {
                            //If success - forward to auth web form

                            BrowserUrl = serverModel.AuthenticationUrl;
                        }
                    });
                }
                catch (SsoNotSupportedException)
                {
                    //Notify that fedauth isn't configured correctly
                    //Return to main thread before updating UI
                    _mainThread.BeginInvokeOnMainThread(() =>
                    {
                        // An SSO-not-supported result still lets the user continue with the
                        // password form, unlike the general failure below.
                        Error = _localizer.Localize("Your authentication server doesn't support mobile single sign on and may not be compatible.");

                        _logger.UsingNormalLoginMethod();

                        ShowLogin = true;
                        IsBusy = false;
                    });
                }
                catch (Exception e)
                {
                    //Notify that it was not possible to obtain login type
                    _logger.LogError(CoreLoggingEventCodes.FailedGettingLoginType, e, "Failed to request available login modes for user from ESI. Username:[{0}]", Username);

                    //Return to main thread before updating UI
                    _mainThread.BeginInvokeOnMainThread(() =>
                    {
                        // The password form is not shown here, so the user can only retry
                        // Continue.
                        Error = "Failed to connect to your Obrabex Authentication Server.";
                        IsBusy = false;
                    });
                }
            }), null);
        }

        /// <summary>
        /// Checks biometric availability for the username. If it is unavailable, biometrics are
        /// turned off and the user is told. If it is available, the protected credentials are
        /// fetched: success logs in with them, RetrievingFailed resets biometrics with a message,
        /// and any other failure offers Retry, which calls this method again, or Login, which turns
        /// biometrics off silently and leaves the user on the form.
        /// </summary>
        private async Task TryBioRefreshTokenRenewal()
        {
            var bioAvailable = await _deviceServices.DeviceInteraction.IsBioAuthAvailable(Username, true);


            if (!bioAvailable)
            {
                //The device policy may of changed or the bio modes / roles have
                //changed revert back to not-enabled
                DeviceServices.Credentials.DeleteCredentials(CredentialType.Bio);

                await DeviceServices.Settings.SetBioAuthEnabled(BioAuthState.NotEnabled);

                DeviceServices.Messaging.ShowAlert(_localizer.Localize("Device authentication disabled"),
                                                   _localizer.Localize("Your device or policy settings no longer allow device authentication. Please login with your Obrabex ID and password."),
                                                   new AlertAction(_localizer.Localize("Dismiss")));
            }
            else
            {
                //Get the users stored device secured credentials
                var credentialsResult = await DeviceServices.Credentials.GetBioProtectedCredentials();

                if (credentialsResult.Status == BioAuthStatus.Success)
                {
                    await onLogin(credentialsResult.Credentials);
                }
                else
                {
                    string description;

                    switch (credentialsResult.Status)
                    {
                        case BioAuthStatus.AuthenticationFailed:
                            description = _localizer.Localize("Device authentication failed. Please try again or login using your Obrabex ID and password.");
                            break;

                        case BioAuthStatus.RetrievingFailed:
                            description = _localizer.Localize("Device authentication data is not recognised. Please login with your Obrabex ID and password. Please login with your Obrabex ID and password.");
                            break;

                        case BioAuthStatus.TooManyAttempts:
                            description = _localizer.Localize("Device authentication failed with too many attempts. Please login with your Obrabex ID and password. Please try again or login using your Obrabex ID and password.");
                            break;

                        case BioAuthStatus.UserCancled:
                            description = _localizer.Localize("Device authentication was cancelled. Please try again or login using your Obrabex ID and password.");
                            break;

                        default:
                            description = _localizer.Localize("Device authentication failed. Please try again or login using your Obrabex ID and password.");
                            break;
                    }

                    //There may be a problem that may to resolved (reset bio auth) so
                    //if there is a retrying wont resolve it skip it.
                    if (credentialsResult.Status == BioAuthStatus.RetrievingFailed)
                    {
                        await ResetBioAuth(description);
                    }
                    else
                    {
                        _deviceServices.Messaging.ShowAlert(_localizer.Localize("Device authentication failed"),
                                                           _localizer.Localize(description),
                                                           new AlertAction(_localizer.Localize("Retry"), async () => await TryBioRefreshTokenRenewal()),
                                                           new AlertAction(_localizer.Localize("Login"), ActionType.Destructive, async () => await ResetBioAuth(string.Empty)));
                    }
                }
            }
        }

        /// <summary>
        /// Turns biometrics off and removes the stored biometric credentials. An alert is shown
        /// only when the description is non-blank; callers pass string.Empty when they show their
        /// own alert or want none.
        /// </summary>
        private async Task ResetBioAuth(string description)
        {
            await DeviceServices.Settings.SetBioAuthEnabled(BioAuthState.NotEnabled);

            _deviceServices.Credentials.DeleteCredentials(CredentialType.Bio);

            if (!string.IsNullOrWhiteSpace(description))
            {
                DeviceServices.Messaging.ShowAlert(_localizer.Localize("Device authentication failed"),
                                                   description,
                                                   new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        /// <summary>
        /// A null bioCreds means credentials typed into the form. The token is created first, and
        /// navigation runs only if that succeeds. With TokenExpired, the order is module navigation
        /// flag, then hint, then mailbox type. With ForceLogin, mailbox type decides, with a hint
        /// sending Sync and MobileEmail to the root page. Otherwise OpenMode applies the mobile
        /// policy. Exceptions become alerts, and IsBusy is cleared in every case.
        /// </summary>
        private async Task onLogin(Credentials bioCreds = null)
        {
            IsBusy = true;

            try
            {
                await GenerateRefreshToken(bioCreds);

                // Passed downstream as SkipRootBioCheck, so it is true only for a biometric login.
                var logBioAuthenticated = bioCreds != null;

                if (NavInfo?.AuthFlags.HasFlag(AuthFlags.TokenExpired) == true)
                {
                    if (NavInfo.AuthFlags.HasFlag(AuthFlags.MoveToModuleNavigation))
                    {
                        await NavigateToAuthPage(logBioAuthenticated);
                    }

                    else if (NavInfo.Hint != null)
                    {
                        await NavigateToRootPage(logBioAuthenticated);
                    }
                    else
                    {
                        // Mailbox types other than the three listed cause no navigation.
                        var mailboxType = _deviceServices.Settings.GetMailboxType();

                        switch (mailboxType)
                        {
                            case MailboxType.Secure:
                                await NavigateToRootPage(logBioAuthenticated);
                                break;
                            case MailboxType.Sync:
                            case MailboxType.MobileEmail:
                                await NavigateToAuthPage(logBioAuthenticated);
                                break;
                        }
                    }
                }
                else if (NavInfo?.AuthFlags.HasFlag(AuthFlags.ForceLogin) == true)
                {
                    var mailboxType = _deviceServices.Settings.GetMailboxType();

                    switch (mailboxType)
                    {
                        case MailboxType.Secure:
                            await NavigateToRootPage(logBioAuthenticated);
                            break;
                        case MailboxType.Sync:
                        case MailboxType.MobileEmail:
                            if (NavInfo?.Hint == null)
                            {
                                await NavigateToAuthPage(logBioAuthenticated);
                            }
                            else
                            {
                                await NavigateToRootPage(logBioAuthenticated);
                            }
                            break;
                    }
                }
                else
                {
                    await OpenMode(logBioAuthenticated);
                }
            }
            catch (CredentialException ce)
            {
                //Usually thrown when it was not possible to login to acs

                if (ce.ErrorCode == 13)
                {
                    // Error code 13 gets the locked or disabled alert. Any other
                    // CredentialException is treated as bad credentials.
                    _deviceServices.Messaging.ShowAlert(_localizer.Localize("Access Denied"),
                                                        _localizer.Localize("The account is currently locked or otherwise disabled."),
                                                        new AlertAction(_localizer.Localize("Dismiss")));
                }
                else
                {
                    // Typed credentials only get an alert. Rejected stored credentials also turn
                    // biometrics off so they are not offered again.
                    if (bioCreds == null)
                    {
                        // Creds entered by user
                        _deviceServices.Messaging.ShowAlert(_localizer.Localize("Invalid Credentials"),
                                                            _localizer.Localize("Please check the entered username and password are correct"),
                                                            new AlertAction(_localizer.Localize("Dismiss")));
                    }
                    else
                    {
                        // Creds obtained from Keychain
                        await ResetBioAuth(string.Empty);

                        _deviceServices.Messaging.ShowAlert(_localizer.Localize("Invalid Credentials"),
                                                            _localizer.Localize("The device secured credentials are no longer valid, please login again with your username and password to reactivate device based authentication"),
                                                            new AlertAction(_localizer.Localize("Dismiss")));
                    }
                }
            }
            catch (ConnectionException)
            {
                //Usually thrown when something is wrong with the ESI configuration

                ShowEsiConnectionError();
            }
            catch (Exception)
            {
                //Currently we dont have enough granularity to offer specific
                //advice. So this catch all message should always be displayed
                //(negating need to work through each error)

                ShowEsiConnectionError();
            }
            finally
            {
                // Clearing IsBusy re-enables both commands through ObservesProperty, whether the
                // login succeeded, navigated or failed.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Navigates to the account creation page with no parameters.
        /// </summary>
        private Task createAccount() => _navigationService.NavigateAsync("NewAccountDetailsPage");

        private void ShowEsiConnectionError()
        {
            _deviceServices.Messaging.ShowAlert(_localizer.Localize("Unable to validate credentials"),
                                   _localizer.Localize("The service may be unavailable. Please check the entered server address is correct."),
                                   new AlertAction(_localizer.Localize("Dismiss")));
        }

        /// <summary>
        /// Browser callback that makes the embedded browser visible.
        /// </summary>
        public void Navigated()
        {
            ShowBrowser = true;
        }

        /// <summary>
        /// A null or empty token shows the password form instead. Otherwise the token is stored
        /// with the trimmed server and session secret. With TokenExpired this goes straight to the
        /// authenticate page, without the mailbox-type checks onLogin makes; otherwise OpenMode
        /// runs. The error handler logs, alerts and shows the password form.
        /// </summary>
        public void NavigationFinished(string token)
        {
            ShowBrowser = false;

            if (string.IsNullOrEmpty(token))
            {
                _logger.UsingNormalLoginMethod();

                IsBusy = false;
                ShowLogin = true;
                return;
            }

            Create(async () =>
            {
                _logger.LogInformation(CoreLoggingEventCodes.UsingFederationToken, "Got token from federation. Proceeding to login.");
                IsBusy = true;

                try
                {
                    await GenerateFedToken(token);

                    if (NavInfo?.AuthFlags.HasFlag(AuthFlags.TokenExpired) == true)
                    {
                        await NavigateToAuthPage(false);
                    }
                    else
                    {
                        await OpenMode(false);
                    }
                }
                finally
                {
                    IsBusy = false;
                }
            }, (ex) =>
            {
                _logger.LogError(CoreLoggingEventCodes.FailedSavingFederationToken, ex, "It was not possible to use token provided by federation.");

                ShowEsiConnectionError();

                ShowLogin = true;
            });
        }

        /// <summary>
        /// Carries the skip flag and the navigation hint to the authenticate page.
        /// </summary>
        private async Task NavigateToAuthPage(bool hasRecentlyBioAuthenticated)
        {
            var authenticateNavigationInfo = new AuthenticateNavigationInfo()
            {
                SkipRootBioCheck = hasRecentlyBioAuthenticated,
                Hint = NavInfo?.Hint,
            };

            await ShowEnableBioPopupIfAvailable("AuthenticatePage", authenticateNavigationInfo);
        }

        private async Task NavigateToRootPage(bool hasRecentlyBioAuthenticated)
        {
            // With no NavInfo, the main page receives a null hint and AuthFlags.None.
            var mainPageNavigationInfo = new MainPageNavigationInfo(NavInfo?.Hint, NavInfo?.AuthFlags ?? AuthFlags.None)
            {
                SkipRootBioCheck = hasRecentlyBioAuthenticated,
            };

            // In Prism, the leading slash makes this an absolute navigation that replaces the
            // navigation stack.
            await ShowEnableBioPopupIfAvailable("/MainPage", mainPageNavigationInfo);
        }

        /// <summary>
        /// Offers the enable-biometrics popup only when biometrics are not enabled, no browser URL
        /// was set in this session and the device reports biometrics available for the user. The
        /// popup receives the username, password, server, destination page and its navigation info,
        /// so it can go on to the original destination. Otherwise the page is opened directly, with
        /// parameters only when navigation info was supplied.
        /// </summary>
        private async Task ShowEnableBioPopupIfAvailable(string navigationPage, ISkipBioCheckNavigationInfo navigationInfo = null)
        {
            // BrowserUrl is never cleared here, so once a federated sign-in has started, the popup
            // is skipped for the rest of this instance's life.
            var showEnableBioPopup = ObrabexExtensions.GetBioAuthEnabled(_deviceServices.Settings) == BioAuthState.NotEnabled && string.IsNullOrWhiteSpace(BrowserUrl);

            if (showEnableBioPopup)
            {
                showEnableBioPopup = await _deviceServices.DeviceInteraction.IsBioAuthAvailable(Username, false);
            }

            if (showEnableBioPopup)
            {
                await NavigationService.NavigateAsync("EnableBioPopup", CreateNavigationParams(new EnableBioNavigationInfo(Username, Password, Server, navigationPage, navigationInfo)));
            }
            else
            {
                if (navigationInfo == null)
                {
                    await NavigationService.NavigateAsync(navigationPage);
                }
                else
                {
                    await NavigationService.NavigateAsync(navigationPage, CreateNavigationParams(navigationInfo));
                }
            }
        }

        /// <summary>
        /// Browser callback for an abandoned sign-in. It clears busy and hides the browser but does
        /// not show the password form, leaving Continue available again.
        /// </summary>
        public void NavigationAborted()
        {
            IsBusy = false;
            ShowBrowser = false;
        }

        /// <summary>
        /// Trims the server and uses the same secret that was sent with the login URI request.
        /// </summary>
        private async Task GenerateFedToken(string token) => await _tokenService.CreateOrUpdateRefreshToken(Server.Trim(), token, _secret);

        private async Task GenerateRefreshToken(Credentials bioCreds = null)
        {
            // Stored biometric credentials are used as they are; typed ones are built through
            // CreateTrimmed.
            var creds = bioCreds ?? Credentials.CreateTrimmed(Username, Password, Server);

            await _tokenService.CreateOrUpdateRefreshToken(creds);
        }

        /// <summary>
        /// Acts only on a real change. It raises notifications for the dependent Can* properties
        /// and then runs ResetView. For example, typing one character into the server field hides
        /// the password form and empties the password.
        /// </summary>
        public string Server
        {
            get => _server;
            set
            {
                if (_server != value)
                {
                    _server = value;
                    RaisePropertyChanged("Server");
                    RaisePropertyChanged("CanContinue");
                    RaisePropertyChanged("CanLogin");
                    ResetView();
                }
            }
        }

        /// <summary>
        /// Same pattern as Server: a change clears the password step through ResetView.
        /// </summary>
        public string Username
        {
            get => _username;
            set
            {
                if (_username != value)
                {
                    _username = value;
                    RaisePropertyChanged("Username");
                    RaisePropertyChanged("CanContinue");
                    RaisePropertyChanged("CanLogin");
                    ResetView();
                }
            }
        }

        /// <summary>
        /// Does not call ResetView, so typing a password leaves the login form visible. Only
        /// CanLogin depends on it.
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                if (_password != value)
                {
                    _password = value;
                    RaisePropertyChanged("Password");
                    RaisePropertyChanged("CanLogin");
                }
            }
        }

        /// <summary>
        /// Set to the federated login URL in TryForwardToWsfed and read by
        /// ShowEnableBioPopupIfAvailable.
        /// </summary>
        public string BrowserUrl
        {
            get => _browserUrl;
            set => SetProperty(ref _browserUrl, value);
        }

        public bool ShowLogin
        {
            get => _showLoginButton;
            set => SetProperty(ref _showLoginButton, value);
        }

        public bool CustomEsiEnabled
        {
            get => _customEsiEnabled;
            set => SetProperty(ref _customEsiEnabled, value);
        }

        /// <summary>
        /// Observed by both commands, so while it is true neither Continue nor Login can run.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Set true by Navigated and false by NavigationFinished and NavigationAborted.
        /// </summary>
        public bool ShowBrowser
        {
            get => _showBrowser;
            set => SetProperty(ref _showBrowser, value);
        }

        /// <summary>
        /// Cleared by ResetView and at the start of TryForwardToWsfed, then set by the failure
        /// branches there.
        /// </summary>
        public string Error
        {
            get => _error;
            set => SetProperty(ref _error, value);
        }
    }
}
