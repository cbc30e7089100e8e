/*
 * Backs the welcome screen, whose one command opens the identity sign-in page with no credentials.
 * When MAM is supported, construction takes one of two paths. If the account is not enrolled, it
 * starts sign-in and enrolment and watches for the user cancelling. If it is already enrolled, it
 * watches for a later sign-out and restarts enrolment when one happens. A cancelled sign-in opens
 * a reminder popup, and Destroy removes whichever event subscriptions were made.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using System.Windows.Input;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class WelcomeViewModel : ObrabexViewModelBase, IDestructible
    {
        private readonly IDeviceServices _deviceServices;
        private readonly IEventAggregator _eventAggregator;
        private readonly SubscriptionToken _mamSignedOutEvent;
        private readonly DelegateCommand _navigateToCredentials;
        private readonly INavigationService _navigationService;
        private SubscriptionToken _mamCancelledSignInEventToken;

        public WelcomeViewModel(INavigationService navigationService, IDeviceServices deviceServices, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _navigationService = navigationService;
            _deviceServices = deviceServices;
            _navigateToCredentials = new DelegateCommand(Navigate);
            if (deviceServices.MAMProvider.IsMAMSupported)
            {
                if (!deviceServices.MAMProvider.IsEnrolled)
                {
                    // Subscribed before the login call, so a cancel raised during enrolment
                    // reaches the reminder popup.
                    _mamCancelledSignInEventToken = _eventAggregator.GetEvent<UserCancelledMAMSignInEvent>().Subscribe(ShowIntuneSignInReminderPopup);
                    deviceServices.MAMProvider.LoginAndEnrollAccount(null, (OpenContainerStartupHint)null);
                }
                else
                {
                    _mamSignedOutEvent = _eventAggregator.GetEvent<MAMSignedOutEvent>().Subscribe(HandleRetrospectiveSignOut);
                }
            }
        }

        public ICommand NavigateToCredentials => _navigateToCredentials;

        public void Destroy()
        {
            if (_mamCancelledSignInEventToken != null)
                _eventAggregator.GetEvent<UserCancelledMAMSignInEvent>().Unsubscribe(_mamCancelledSignInEventToken);

            if (_mamSignedOutEvent != null)
                _eventAggregator.GetEvent<MAMSignedOutEvent>().Unsubscribe(_mamSignedOutEvent);
        }

        private void HandleRetrospectiveSignOut()
        {
            // The null check avoids a second subscription when the cancel event is already being
            // watched.
            if (_mamCancelledSignInEventToken == null)
                _mamCancelledSignInEventToken = _eventAggregator.GetEvent<UserCancelledMAMSignInEvent>().Subscribe(ShowIntuneSignInReminderPopup);
            _deviceServices.MAMProvider.LoginAndEnrollAccount(null, (OpenContainerStartupHint)null);
        }

        /// <summary>
        /// Opens the reminder popup each time the user cancels the MAM sign-in.
        /// </summary>
        private void ShowIntuneSignInReminderPopup()=> _navigationService.NavigateAsync("IntuneSignInReminderPopup");

        private async void Navigate()
        {
            // Passes null credentials and AuthFlags.None, so the identity page starts from an
            // empty sign-in.
            await _navigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                CreateNavigationParams(new ObrabexIdentityNavigationInfo(null, AuthFlags.None)));
        }
    }
}
