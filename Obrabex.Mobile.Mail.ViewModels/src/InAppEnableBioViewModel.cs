/*
 * Lets the user turn on biometric sign-in from inside the app, but only after re-entering a
 * password that the token service accepts. ValidatePasswordCommand sends the entered password,
 * with NavInfo's user name and server, to the token service, and sets HasValidCredentials from the
 * outcome. EnableBioCommand runs the inherited biometric check. SkipBioCommand records that the
 * user declined. Both paths end in PerformOnwardsNavigation, which goes back a page and, only
 * after a successful enable, publishes EnabledBioEvent and an analytics event.
 */
namespace Obrabex.Mobile.Mail.ViewModels
{
    using Obrabex.Mobile.Common.Contracts;
    using Obrabex.Mobile.Common.Exceptions;
    using Obrabex.Mobile.Common.Models;
    using Obrabex.Mobile.Mail.Common.Contracts;
    using Obrabex.Mobile.Mail.Common.Messaging;
    using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
    using Prism.Commands;
    using Prism.Events;
    using Prism.Navigation;
    using System.Threading.Tasks;
    using System.Windows.Input;


    /// <summary>
    /// A <see cref="BaseEnableBioViewModel"/> override for use when configuring In-App Bio-auth
    /// </summary>
    public class InAppEnableBioViewModel : BaseEnableBioViewModel
    {
        /// <summary>
        /// Backs Password, and is copied into NavInfo only after the token service accepts it.
        /// </summary>
        private string _password;
        private readonly IEsiTokenService _tokenService;

        /// <summary>
        /// Stays false until a password is validated, and is reset to false on every rejected
        /// attempt.
        /// </summary>
        private bool _hasValidCredentials;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Initializes a new instance of the <see cref="InAppEnableBioViewModel" /> class.
        /// Constructor for <see cref="InAppEnableBioViewModel"/>
        /// </summary>
        public InAppEnableBioViewModel(INavigationService navigationService, 
            IDeviceServices deviceServices, ILogger logger, IStringLocalizer stringLocalizer,
            IAnalyticsService analyticsService, IEsiTokenService tokenService, IEventAggregator eventAggregator)
            : 
            base(navigationService, deviceServices, logger, stringLocalizer, analyticsService)
        {
            _tokenService = tokenService;
            _eventAggregator = eventAggregator;

            EnableBioCommand = new DelegateCommand(async () => await PerformBioCheck());
            // The command is disabled while Password is null or empty. ObservesProperty re-checks
            // this whenever Password raises a change notification.
            ValidatePasswordCommand = new DelegateCommand(async () => await ValidatePassword(), () => Password?.Length > 0).ObservesProperty(() => Password);
            SkipBioCommand = new DelegateCommand(async() => await DeclineBioAuth());
        }

        private async Task ValidatePassword()
        {
            try
            {
                // If the token service throws a CredentialException, nothing below in the try
                // block runs.
                var credentials = Credentials.CreateTrimmed(NavInfo.UserName, Password, NavInfo.Server);
                await _tokenService.CreateOrUpdateRefreshToken(credentials);
                // This runs only after the token service succeeds, so a rejected password never
                // overwrites NavInfo.Password.
                NavInfo.Password = _password;
                HasValidCredentials = true;
            }
            catch (CredentialException e)
            {
                HasValidCredentials = false;
                
                // Error code 13 gets its own locked or disabled account alert and returns early.
                // Any other credential error falls through to the generic invalid-password alert.
                if (e.ErrorCode == 13)
                {
                    DeviceServices.Messaging.ShowAlert(Localizer.Localize("Access Denied"), Localizer.Localize("The account is currently locked or otherwise disabled."), new AlertAction(Localizer.Localize("Dismiss")));
                    return;
                }
                DeviceServices.Messaging.ShowAlert(Localizer.Localize("Invalid Credentials"), Localizer.Localize("Please check the entered password is correct"), new AlertAction(Localizer.Localize("Dismiss")));
            }
        }

        /// <summary>
        /// Command used when enabling biometric login
        /// </summary>
        public ICommand EnableBioCommand { get; }

        /// <summary>
        /// Command for skipping enabling biometric logon
        /// </summary>
        public ICommand SkipBioCommand { get; }

        /// <summary>
        /// Command for validating the user-entered password
        /// </summary>
        public ICommand ValidatePasswordCommand { get; }

        /// <summary>
        /// Gets or sets a value indicating whether a valid password combination has been entered
        /// </summary>
        public bool HasValidCredentials
        {
            get => _hasValidCredentials;
            // SetProperty raises a change notification only when the value actually changes.
            set => SetProperty(ref _hasValidCredentials, value);
        }

        /// <summary>
        /// The user entered password
        /// </summary>
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        /// <summary>
        /// Will navigate on from the current view, can accept recently authenticated parameter to fire necessary events
        /// </summary>
        protected override async Task PerformOnwardsNavigation(bool recentlyAuthenticated = false)
        {
            // Decline passes the default false, so EnabledBioEvent and the enabled analytics event
            // fire only on a true call.
            if (recentlyAuthenticated)
            {
                _eventAggregator.GetEvent<EnabledBioEvent>().Publish();
                await AnalyticsService.RaiseEvent("InAppBioAuthEnabled");
            }

            // Both the enable path and the decline path leave this screen the same way.
            await NavigationService.GoBackAsync();
        }

        private async Task DeclineBioAuth()
        {
            await AnalyticsService.RaiseEvent("InAppBioAuthDeclined");
            // The decline analytics event is awaited before navigating away.
            await PerformOnwardsNavigation();
        }

        /// <inheritdoc />
        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            // The base is initialized first, so the popup-shown event is raised only after the
            // inherited setup completes.
            await base.InitializeAsync(parameters);
            await AnalyticsService.RaiseEvent("InAppBioAuthPopupShown");
        }
    }
}
