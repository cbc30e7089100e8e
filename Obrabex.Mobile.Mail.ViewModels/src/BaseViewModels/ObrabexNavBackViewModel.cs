/*
 * ObrabexNavViewModel that also takes what a page hands back when the user returns to this one:
 * on a back navigation NavBackInfo is the parameter of type TNavBackInfo, else its default.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public abstract class ObrabexNavViewModel<TNavInfo, TNavBackInfo> : ObrabexNavViewModel<TNavInfo>
    {
        protected ObrabexNavViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger, IStringLocalizer stringLocalizer) : base(navigationService, deviceServices, logger, stringLocalizer)
        {
        }

        protected ObrabexNavViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        protected ObrabexNavViewModel()
        {
        }

        protected TNavBackInfo NavBackInfo { get; set; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            NavBackInfo = parameters.GetNavigationMode() == NavigationMode.Back ? GetParameter<TNavBackInfo>(parameters) : default;
        }
    }
}
