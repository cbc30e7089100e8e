/*
 * ObrabexInitAsyncViewModel that also hears when its page is navigated to and from.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public abstract class ObrabexAsyncNavViewModel<TNavInfo> : ObrabexInitAsyncViewModel<TNavInfo>, INavigatedAware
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

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
        }
    }
}
