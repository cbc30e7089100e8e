/*
 * The popup that offers biometric sign-in right after signing in. EnableBioCommand runs the
 * inherited biometric check; SkipBioCommand records that the user declined, so the offer is not
 * made again, and moves on to the page named in the navigation info.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class EnableBioViewModel : BaseEnableBioViewModel
    {
        public EnableBioViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger,
            IStringLocalizer stringLocalizer, IAnalyticsService analyticsService)
            : base(navigationService, deviceServices, logger, stringLocalizer, analyticsService)
        {
            EnableBioCommand = new DelegateCommand(async () => await PerformBioCheck());
            SkipBioCommand = new DelegateCommand(async () => await DeclineBioAuth());
        }

        public ICommand EnableBioCommand { get; }

        public ICommand SkipBioCommand { get; }

        private async Task DeclineBioAuth()
        {
            await DeviceServices.Settings.SetBioAuthEnabled(BioAuthState.Explicit);
            await AnalyticsService.RaiseEvent("BioAuthDeclined");
            await PerformOnwardsNavigation();
        }
    }
}
