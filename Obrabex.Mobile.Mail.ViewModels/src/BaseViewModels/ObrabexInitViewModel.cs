/*
 * Base for view models that take a typed navigation info in Initialize, before their page is shown.
 * Overrides call this base method first; until then NavInfo holds the default of TNavInfo.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public abstract class ObrabexInitViewModel<TNavInfo> : ObrabexViewModelBase, IInitialize
    {
        protected ObrabexInitViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger, IStringLocalizer stringLocalizer) : base(navigationService, deviceServices, logger, stringLocalizer)
        {
        }

        protected ObrabexInitViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        protected ObrabexInitViewModel()
        {
        }

        protected TNavInfo NavInfo { get; set; }

        public virtual void Initialize(INavigationParameters parameters)
        {
            NavInfo = GetParameter<TNavInfo>(parameters);
        }
    }
}
