/*
 * Shows a sign-in prompt when a managed-app account is not allowed to open content in external
 * apps. A static flag tracks whether the prompt is on screen, so other code can check it without
 * an instance. Signing in logs the "External Open" source, closes the prompt and starts account
 * login and enrollment with the navigation hint this view received.
 */
namespace Obrabex.Mobile.Mail.ViewModels
{
    using Obrabex.Mobile.Mail.Common.Contracts;
    using Obrabex.Mobile.Mail.Common.Hints;
    using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
    using Prism.Commands;
    using Prism.Navigation;
    using System.Windows.Input;

    /// <summary>
    /// Viewmodel used to provide sign in option when MAM account prohibits opening of content in external apps via dialog
    /// </summary>
    public class IntuneDenyExternalOpenViewModel : ObrabexNavViewModel<OpenContainerStartupHint>
    {
        private readonly IAnalyticsService _analyticsService;
        private readonly IDeviceServices _deviceServices;

        /// <summary>
        /// Indicates whether or not the sign in popups are currently being displayed
        /// </summary>
        public static bool IsPopupDisplayed { get; internal set; }

        /// <summary>
        /// Constructor for <see cref="IntuneDenyExternalOpenViewModel"/>
        /// </summary>
        public IntuneDenyExternalOpenViewModel(INavigationService navigationService, IDeviceServices deviceServices, IAnalyticsService analyticsService) 
            : base(navigationService)
        {
            _deviceServices = deviceServices;
            _analyticsService = analyticsService;
            SignInCommand = new DelegateCommand(SignIn);
        }

        /// <summary>
        /// Command invoked when the user taps sign in
        /// </summary>
        public ICommand SignInCommand { get; }

        /// <inheritdoc />
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Set after the base handles navigation, and cleared in OnNavigatedFrom. The value is
            // shared by every instance, so it reflects only the most recent navigation event.
            IsPopupDisplayed = true;
        }

        /// <inheritdoc />
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            IsPopupDisplayed = false;
        }

        private void SignIn()
        {
            // The source value "External Open" separates this sign-in from the one on the reminder
            // screen, which uses "Welcome".
            _analyticsService.RaiseEvent("UserInvokedIntuneSignIn", "UserInvokedSignInSource", "External Open");

            // Not awaited, so the login call below starts while the prompt is still being
            // dismissed.
            NavigationService.GoBackAsync();

            // Passes null and the OpenContainerStartupHint received in NavInfo, unlike the
            // reminder screen, which calls the overload with no arguments.
            _deviceServices.MAMProvider.LoginAndEnrollAccount(null, NavInfo);
        }
    }
}
