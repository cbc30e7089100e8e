/*
 * Gives view models a typed NavInfo that is filled from the navigation parameters during
 * InitializeAsync instead of Initialize. A subclass picks TNavInfo, and any override of
 * InitializeAsync has to call this base method before reading NavInfo, since nothing else here
 * sets it; until then NavInfo holds the default value of TNavInfo.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Navigation;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    /// <summary>
    /// Base view model for obrabex view models. Used when receiving navigation parameters in initializeAsync only, rather than initialize.
    /// </summary>
    /// <typeparam name="TNavInfo">The type of the navigation info required for this view model.</typeparam>
    public abstract class ObrabexInitAsyncViewModel<TNavInfo> : ObrabexInitAsyncViewModel
    {
        /// <summary>
        /// Gets the navigation information required by this view model.
        /// </summary>
        protected TNavInfo NavInfo { get; set; }

        /// <summary>Initializes a new instance of the <see cref="ObrabexInitAsyncViewModel"/> class.</summary>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="deviceServices">The device services.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="stringLocalizer">The string localizer.</param>
        protected ObrabexInitAsyncViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger, IStringLocalizer stringLocalizer) : base(navigationService, deviceServices, logger, stringLocalizer)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="ObrabexInitAsyncViewModel"/> class.</summary>
        /// <param name="navigationService">The navigation service.</param>
        protected ObrabexInitAsyncViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        /// <summary>Initializes with empty parameters.</summary>
        protected ObrabexInitAsyncViewModel() : base()
        {
        }

        /// <summary>Handles receiving navigation parameters for the implementing view model.</summary>
        /// <param name="parameters">The parameters containing the required navigation info.</param>
        public override Task InitializeAsync(INavigationParameters parameters)
        {
            // The result of GetParameter for TNavInfo replaces any NavInfo set by an earlier call,
            // so a second initialization overwrites the first.
            NavInfo = GetParameter<TNavInfo>(parameters);
            // Nothing is awaited here, so an already completed task is returned; overrides can
            // await this call and then do their own asynchronous loading with NavInfo in place.
            return Task.CompletedTask;
        }
    }
}
