/*
 * Base for view models that set themselves up in InitializeAsync, before their page is shown. The
 * default does nothing; the generic form reads its navigation info here.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public abstract class ObrabexInitAsyncViewModel : ObrabexViewModelBase, IInitializeAsync
    {
        protected ObrabexInitAsyncViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger, IStringLocalizer stringLocalizer) : base(navigationService, deviceServices, logger, stringLocalizer)
        {
        }

        protected ObrabexInitAsyncViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        protected ObrabexInitAsyncViewModel()
        {
        }

        public virtual Task InitializeAsync(INavigationParameters parameters)
        {
            return Task.CompletedTask;
        }
    }
}
