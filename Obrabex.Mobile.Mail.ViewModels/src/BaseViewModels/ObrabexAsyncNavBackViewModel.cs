/*
 * ObrabexAsyncNavViewModel that also takes what a page hands back when the user returns to this one:
 * on a back navigation NavBackInfo is the parameter of type TNavBackInfo, else its default.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public abstract class ObrabexAsyncNavViewModel<TNavInfo, TNavBackInfo> : ObrabexAsyncNavViewModel<TNavInfo>
    {
        protected ObrabexAsyncNavViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger, IStringLocalizer stringLocalizer) : base(navigationService, deviceServices, logger, stringLocalizer)
        {
        }

        protected ObrabexAsyncNavViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        protected ObrabexAsyncNavViewModel()
        {
        }

        protected TNavBackInfo NavBackInfo { get; set; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            NavBackInfo = parameters.GetNavigationMode() == NavigationMode.Back ? GetParameter<TNavBackInfo>(parameters) : default;
        }
    }
}
