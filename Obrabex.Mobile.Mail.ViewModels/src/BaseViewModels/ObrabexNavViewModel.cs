/*
 * ObrabexInitViewModel that also hears when its page is navigated to and from.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public abstract class ObrabexNavViewModel<TNavInfo> : ObrabexInitViewModel<TNavInfo>, INavigatedAware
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

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
        }
    }
}
