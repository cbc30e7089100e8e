/*
 * Reminds the user to sign in to a managed-app account and lets them continue without signing in.
 * Both commands raise an analytics event and go back a page. Only the sign-in command then starts
 * login and enrollment. The navigation service is kept in a field here rather than coming from a
 * base navigation view model.
 */
namespace Obrabex.Mobile.Mail.ViewModels
{
    using Obrabex.Mobile.Mail.Common.Contracts;
    using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
    using Prism.Commands;
    using Prism.Navigation;
    using System.Windows.Input;

    /// <summary>
    /// Viewmodel used to remind the user to sign in to their MAM account, with the option to continue without signing in
    /// </summary>
    public class IntuneSignInReminderViewModel : ObrabexViewModelBase
    {
        private readonly INavigationService _navigationService;
        private readonly IDeviceServices _deviceServices;
        private readonly IAnalyticsService _analyticsService;

        /// <summary>
        /// Constructor for <see cref="IntuneSignInReminderViewModel"/>
        /// </summary>
        public IntuneSignInReminderViewModel(INavigationService navigationService, IDeviceServices deviceServices, IAnalyticsService analyticsService)
        {
            _navigationService = navigationService;
            _deviceServices = deviceServices;
            _analyticsService = analyticsService;
            ContinueCommand = new DelegateCommand(ContinueWithoutSigningIn);
            SignInCommand = new DelegateCommand(SignIn);
        }

        /// <summary>
        /// Command invoked when the user taps "Continue without signing in"
        /// </summary>
        public ICommand ContinueCommand { get; }

        /// <summary>
        /// Command invoked when the user taps sign in
        /// </summary>
        public ICommand SignInCommand { get; }

        private void ContinueWithoutSigningIn()
        {
            // Raises a skip event with no source property, and goes back without touching the
            // managed-app provider.
            _analyticsService.RaiseEvent("UserSkippedIntuneSignIn");
            _navigationService.GoBackAsync();
        }
        private void SignIn()
        {
            // Tags the event with the "Welcome" source, so it can be told apart from the
            // external-open prompt.
            _analyticsService.RaiseEvent("UserInvokedIntuneSignIn","UserInvokedSignInSource", "Welcome");

            // Not awaited, so login and enrollment begin while the back navigation is still in
            // progress.
            _navigationService.GoBackAsync();

            _deviceServices.MAMProvider.LoginAndEnrollAccount();
        }
    }
}
