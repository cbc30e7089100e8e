/*
 * Confirms turning off fingerprint or face unlock. Disabling deletes the stored biometric
 * credentials, marks biometric auth as not enabled in settings, records an analytics event,
 * publishes DisableBioEvent and returns to the previous page. Cancel just goes back.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class DisableBioViewModel : ObrabexViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalyticsService _analyticsService;
        private readonly IDeviceServices _deviceServices;
        private ICommand _disableBioCommand;
        private ICommand _cancelCommand;

        public DisableBioViewModel(INavigationService navigationService, IEventAggregator eventAggregator,
            IAnalyticsService analyticsService, IDeviceServices deviceServices) : base(navigationService)
        {
            _eventAggregator = eventAggregator;
            _analyticsService = analyticsService;
            _deviceServices = deviceServices;

            _disableBioCommand = new DelegateCommand(async () => await DisableBio());
            _cancelCommand = new DelegateCommand(async () => await NavigationService.GoBackAsync());
        }

        public ICommand DisableBioCommand { get => _disableBioCommand; set => _disableBioCommand = value; }

        public ICommand CancelCommand { get => _cancelCommand; set => _cancelCommand = value; }

        private async Task DisableBio()
        {
            // Credentials are removed before the setting changes. If a later step throws, the
            // credentials are already gone and the page does not navigate back.
            _deviceServices.Credentials.DeleteCredentials(CredentialType.Biometric);
            await _deviceServices.Settings.SetBioAuthEnabled(BioAuthState.NotEnabled);
            await _analyticsService.RaiseEvent("BioAuthDisabled");
            _eventAggregator.GetEvent<DisableBioEvent>().Publish();
            await NavigationService.GoBackAsync();
        }
    }
}
