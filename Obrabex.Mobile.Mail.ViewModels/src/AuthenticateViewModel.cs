/*
 * Drives the launch screen that takes the user from stored credentials to the main mail page. Each
 * time the page appears, Sync runs in the background. It shows an Exchange password prompt when
 * the navigation info reports an invalid credential. It sends the user to the identity page when
 * no ESI credentials are stored. Otherwise it calls Load, which syncs encryption policies,
 * validates the active mailbox, fetches its root folders and opens /MainPage, turning each kind of
 * failure into a message, a password prompt, a sign-out alert or a return to the identity page.
 * Retry reruns Sync and counts failed retries; SignOut clears the session.
 */
using System;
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
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.AppModel;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class AuthenticateViewModel : ObrabexInitAsyncViewModel<AuthenticateNavigationInfo>, IPageLifecycleAware
    {
        private readonly IMailEncryptionService _encryptionService;
        private readonly IEsiAccountServices _esiAccountServices;
        private readonly IMailboxProvider _mailBoxProvider;
        private readonly DelegateCommand _retryCommand;
        private readonly DelegateCommand _signoutCommand;
        private readonly IEsiTokenService _tokenService;

        /// <summary>
        /// Counts failed syncs started from Retry only, because the automatic sync on appearance
        /// passes isExplicit false; nothing in this class resets it.
        /// </summary>
        private int _attemptCounter;
        private bool _canRetry;
        /// <summary>
        /// ESI credentials read by Sync; the TokenExpiredException branch of Load reuses their
        /// email and server to prefill the identity page.
        /// </summary>
        private Credentials _credentials;
        private string _errorMessage;
        private bool _isSyncing;
        private string _message;
        private bool _signingOut;

        public AuthenticateViewModel(
            INavigationService navigationService,
            IMailEncryptionService encryptionServices,
            IMailboxProvider mailBoxProvider,
            IStringLocalizer localizer,
            ILogger logger,
            IDeviceServices deviceServices,
            IEsiAccountServices esiAccountServices,
            IEsiTokenService tokenService) : base(navigationService, deviceServices, logger, localizer)
        {
            _mailBoxProvider = mailBoxProvider;
            _encryptionService = encryptionServices;
            _esiAccountServices = esiAccountServices;
            _tokenService = tokenService;

            // Retry runs an explicit sync so its failures count toward the attempt limit;
            // ObservesProperty re-evaluates CanExecute whenever IsSyncing changes, keeping the
            // command disabled while a sync is running.
            _retryCommand = new DelegateCommand(async () => await Sync(true), () => !IsSyncing)
                .ObservesProperty(() => IsSyncing);
            // Disabled while IsSigningOut is true, re-evaluated on each change of that property.
            _signoutCommand = new DelegateCommand(Signout, () => !IsSigningOut)
                .ObservesProperty(() => IsSigningOut);

            // Starts true; the attempt limit and a missing mailbox are what turn it off here.
            CanRetry = true;
        }

        private int AttemptCounter
        {
            get => _attemptCounter;
            set
            {
                _attemptCounter = value;
                // For example, three failed retries take the counter 0 to 1 to 2 to 3, and on the
                // third CanRetry becomes false; no code here sets it back to true.
                if (_attemptCounter >= 3)
                {
                    CanRetry = false;
                }
            }
        }

        /// <summary>
        /// A bindable flag for the view only; the Retry command's CanExecute looks at IsSyncing,
        /// not at this value.
        /// </summary>
        public bool CanRetry
        {
            get => _canRetry;
            set => SetProperty(ref _canRetry, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public bool IsSigningOut
        {
            get => _signingOut;
            set => SetProperty(ref _signingOut, value);
        }

        public bool IsSyncing
        {
            get => _isSyncing;
            set => SetProperty(ref _isSyncing, value);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public ICommand Retry => _retryCommand;
        public ICommand SignOut => _signoutCommand;

        /// <summary>
        /// OnAppearing is synchronous, so the sync is handed to ObrabexNotifyTask.Create instead of
        /// awaited, and as a non-explicit run it never raises the attempt count.
        /// </summary>
        public void OnAppearing()
        {
            Message = Localize("Preparing, please wait...");
            ObrabexNotifyTask.Create(async () => await Sync(false));
        }

        public void OnDisappearing()
        {
        }

        public override async Task InitializeAsync(INavigationParameters navigationParameters)
        {
            await base.InitializeAsync(navigationParameters);
        }

        /// <summary>
        /// Sets IsSyncing for the whole run, which disables Retry, and clears the previous error
        /// before choosing one of three paths.
        /// </summary>
        private async Task Sync(bool isExplicit)
        {
            IsSyncing = true;
            ErrorMessage = null;

            // An invalid credential passed in the navigation info takes priority over everything
            // else, so stored ESI credentials are not read and Load is not run; only Exchange
            // credentials have a handler, and any other type just ends the sync.
            if (NavInfo?.InvalidCredential != null)
            {
                switch (NavInfo.InvalidCredential.Value)
                {
                    case CredentialType.ExchangeCredentials:
                        ShowUpdateExchangePasswordAlert();
                        break;
                }
            }
            else
            {
                _credentials = await DeviceServices.Credentials.GetCredentials(CredentialType.ESI);
                // With no ESI credentials the user is sent to the identity page with empty
                // navigation info and Load is skipped.
                if (_credentials == null)
                {
                    Logger.LogInformation(CoreLoggingEventCodes.FailedGettingCredentials,
                        "No ESI credentials present. Requesting.");
                    await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                        CreateNavigationParams(new ObrabexIdentityNavigationInfo()));
                }
                else
                {
                    await Load(isExplicit);
                }
            }

            IsSyncing = false;
        }

        /// <summary>
        /// When the device is offline, or no mailbox is active, no validation happens and Load goes
        /// on to the folder step.
        /// </summary>
        private async Task ValidateMailboxCredentialsAsync(Credentials credsToTest = null)
        {
            try
            {
                if (!DeviceServices.Settings.HasInternetConnectivity())
                {
                    return;
                }

                var mailbox = _mailBoxProvider.GetActiveMailbox();
                if (mailbox != null)
                {
                    await mailbox.ValidateCredentials(credsToTest);
                }
            }
            catch (ConnectionException e)
            {
                // The connection failure is logged and rethrown so Load's ConnectionException case
                // shows the connection error text.
                Logger.LogWarning(CoreLoggingEventCodes.FailedValidatingOwaCredentials, e,
                    "Failed to connect to EWS");
                throw;
            }
        }

        /// <summary>
        /// Runs the action against whichever mailbox is active at the moment of the call.
        /// </summary>
        private async Task CallActiveMailboxAsync(Func<IMailbox, Task> action)
        {
            var mailbox = _mailBoxProvider.GetActiveMailbox();
            await action.Invoke(mailbox);
        }

        /// <summary>
        /// Order matters: policies first, then credential validation, then folder sync, then
        /// navigation. exchangeCreds is null on the startup and Retry paths and holds the newly
        /// typed password when called from the password prompt.
        /// </summary>
        private async Task Load(bool isExplicit, Credentials exchangeCreds = null)
        {
            try
            {
                // SyncPolicies returns false for any failure except an expired token, so the
                // mailbox is never touched without policies; an expired token is rethrown and
                // reaches the TokenExpiredException case below.
                if (!await SyncPolicies())
                {
                    Message = "";
                    ErrorMessage = Localize("We are unable to synchronise your policies with the Obrabex Server");
                    return;
                }

                await ValidateMailboxCredentialsAsync(exchangeCreds);

                Message = Localize("Synchronising folders");
                // Navigation sits inside the action so /MainPage opens only after GetRootFolders
                // has returned without throwing.
                await CallActiveMailboxAsync(async mailbox =>
                {
                    await mailbox.GetRootFolders();
                    // Carries the hint forward; SkipRootBioCheck defaults to false when there is
                    // no navigation info.
                    var navInfo = new MainPageNavigationInfo(NavInfo?.Hint)
                    {
                        SkipRootBioCheck = NavInfo?.SkipRootBioCheck ?? false
                    };
                    await NavigationService.NavigateAsync("/MainPage", CreateNavigationParams(navInfo));
                });
            }
            catch (MailboxDoesNotExistException e)
            {
                // The email in this log line is only present when Load was called from the
                // password prompt.
                Logger.LogWarning(CoreLoggingEventCodes.MailboxRemoved, e,
                    "The account does not have an associated mailbox. Username:[{0}]", exchangeCreds?.Email);
                // Retrying cannot help without a mailbox, so Retry is turned off and signing out
                // is the only way forward offered.
                CanRetry = false;
                Message = "";
                ErrorMessage = Localize("Your account does not have an active mailbox.");
                ShowSignoutAlert(Localizer.Localize("No active mailbox"),
                    Localizer.Localize(
                        $"An active mailbox is necessary to use Obrabex Mail to send and receive emails.{Environment.NewLine}" +
                        $"{Environment.NewLine}To try again, please sign out of this mailbox."));
            }
            catch (MobileCoreException e)
            {
                // Only Retry-driven failures count; an automatic sync on appearance followed by
                // two failed retries leaves the counter at 2.
                if (isExplicit) AttemptCounter++;
                Logger.LogWarning(CoreLoggingEventCodes.FailedToSyncMailboxFolders, e,
                    "Failed to sync mailbox folders");

                switch (e)
                {
                    case CredentialException _:
                        Logger.LogWarning(CoreLoggingEventCodes.InvalidCredentials, e,
                            "Stored credentials are cannot be used. Requesting new password. Username:[{0}]",
                            exchangeCreds?.Email);
                        // The prompt's callback calls Load again with the typed password as
                        // exchangeCreds.
                        ShowUpdateExchangePasswordAlert();
                        break;
                    case ConnectionException _:
                    case MailboxException _:
                        Logger.LogWarning(CoreLoggingEventCodes.FailedToSyncMailboxFolders, e,
                            "Failed to sync mailbox folders");
                        Message = "";
                        ErrorMessage = Localize(
                            "There was a problem connecting to your mailbox server, check your internet connection and try again.");
                        break;
                    case TokenExpiredException _:
                        // Prefills the identity page with the stored ESI email and server and a
                        // null password, asking for Exchange credentials and passing the hint on.
                        var esiCredentials = new Credentials(_credentials?.Email, null, _credentials?.Server);
                        await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                            CreateNavigationParams(new ObrabexIdentityNavigationInfo(esiCredentials,
                                AuthFlags.ExchangeCredentials, NavInfo?.Hint)));
                        break;
                    default:
                        Logger.LogWarning(CoreLoggingEventCodes.FailedToSyncMailboxFolders, e,
                            "Failed to sync mailbox folders");
                        Message = "";
                        ErrorMessage = Localize("We are sorry but something went wrong");
                        break;
                }
            }
            catch (Exception e)
            {
                // Any other exception gets the generic message and also counts toward the attempt
                // limit when explicit.
                if (isExplicit) AttemptCounter++;
                Logger.LogError(CoreLoggingEventCodes.FailedToSyncData, e, "Synchronisation failed");
                Message = "";
                ErrorMessage = Localize("We are sorry but something went wrong");
            }
        }

        /// <summary>
        /// Returns true when policies were synchronised or when the device is offline, so Load goes
        /// on without them; returns false for any failure except an expired token, which is
        /// rethrown for Load to handle.
        /// </summary>
        private async Task<bool> SyncPolicies()
        {
            try
            {
                Message = Localize("Synchronising policies");
                if (!DeviceServices.Settings.HasInternetConnectivity())
                {
                    return true;
                }

                await _encryptionService.Synchronize();
                return true;
            }
            catch (TokenExpiredException esi)
            {
                Logger.LogWarning(CoreLoggingEventCodes.FailedToSyncPolicies, esi,
                    "Failed to sync ESI policies. Token has expired, authentication is required.");
                throw;
            }
            catch (Exception e)
            {
                Logger.LogWarning(CoreLoggingEventCodes.FailedToSyncPolicies, e, "Failed to sync ESI policies");
                return false;
            }
        }

        /// <summary>
        /// The single destructive action deletes stored Exchange credentials and clears MSAL
        /// tokens, then reads the ESI credentials to fetch the mobile policy. The policy's app mode
        /// picks the next page: DirectEmail and ESI store that mode and open the identity page,
        /// ADFS opens the Exchange credentials page, and any other mode leaves the user where they
        /// are.
        /// </summary>
        private void ShowSignoutAlert(string title, string message)
        {
            DeviceServices.Messaging.ShowAlert(title, message,
                new AlertAction(Localizer.Localize("Sign out"), ActionType.Destructive, async () =>
                {
                    DeviceServices.Credentials.DeleteCredentials(CredentialType.ExchangeCredentials);
                    await DeviceServices.MSALAuthenticationProvider.ClearTokens();
                    var esiCreds = await DeviceServices.Credentials.GetCredentials(CredentialType.ESI);
                    var policy = await _esiAccountServices.GetMobilePolicy(esiCreds.Email);
                    var appMode = policy.EsiAppMode;
                    switch (appMode)
                    {
                        case ApplicationMode.DirectEmail:
                        case ApplicationMode.ESI:
                            await DeviceServices.Settings.SetAppMode(policy.EsiAppMode);

                            await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                                CreateNavigationParams(new MainPageNavigationInfo()));
                            break;
                        case ApplicationMode.ADFS:
                            await NavigationService.NavigateAsync("/ExchangeCredentialsPage");
                            break;
                    }
                }));
        }

        /// <summary>
        /// Builds new credentials from the stored Exchange email and server plus the typed
        /// password. It validates them, runs Load with them and only then sets and commits them,
        /// so the password is tried before it is stored; a CredentialException raised in this
        /// callback shows the prompt again, any other failure is shown and nothing is stored.
        /// </summary>
        private void ShowUpdateExchangePasswordAlert()
        {
            Logger.LogInformation(CoreLoggingEventCodes.UpdatePassword,
                "Requesting updated Exchange password.");

            DeviceServices.Messaging.ShowInputAlert(
                Localize("Update Password"),
                Localize("We had a problem accessing your Exchange server. Please re-enter your Exchange password"),
                Localize("Update"),
                new TextField(Localize("PasswordText"), Localize("Password"), FieldType.Password),
                async password =>
                {
                    try
                    {
                        var credentials = await DeviceServices.Credentials.GetCredentials(CredentialType.ExchangeCredentials);
                        var updatedCredentials = new Credentials(
                            credentials.Email,
                            password,
                            credentials.Server);

                        await ValidateMailboxCredentialsAsync(updatedCredentials);
                        await Load(false, updatedCredentials);
                        DeviceServices.Credentials.SetCredentials(CredentialType.ExchangeCredentials, updatedCredentials);
                        await DeviceServices.Credentials.Commit(CredentialType.ExchangeCredentials);
                    }
                    catch (CredentialException ce)
                    {
                        Logger.FailedToUpdateEwsPassword(ce);
                        ShowUpdateExchangePasswordAlert();
                    }
                    catch (Exception e)
                    {
                        // The password could not be tried (e.g. no answer from the server): it is not
                        // stored, and the failure is shown as Load shows it.
                        Logger.LogWarning(CoreLoggingEventCodes.FailedValidatingOwaCredentials, e,
                            "Failed to validate the updated Exchange password");
                        Message = "";
                        ErrorMessage = Localize(e is ConnectionException || e is MailboxException
                            ? "There was a problem connecting to your mailbox server, check your internet connection and try again."
                            : "We are sorry but something went wrong");
                    }
                });
        }

        /// <summary>
        /// async void because DelegateCommand takes a plain Action; if logout or the move to the
        /// welcome page throws anything, the user is sent to the identity page instead.
        /// </summary>
        private async void Signout()
        {
            IsSigningOut = true;
            try
            {
                await SettingsViewModel.Logout(DeviceServices, _mailBoxProvider, _encryptionService, _tokenService, Logger);
                await NavigationService.NavigateAsync("/WelcomePage");
            }
            catch
            {
                await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage");
            }
            finally
            {
                IsSigningOut = false;
            }
        }
    }
}
