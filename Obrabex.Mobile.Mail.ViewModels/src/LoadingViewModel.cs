/*
 * Shows a loading screen whose message is the string passed in as this view model's navigation
 * info.
 */
namespace Obrabex.Mobile.Mail.ViewModels
{
    using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
    using Prism.Navigation;

    /// <summary>
    /// View model for showing a loading screen with title text
    /// </summary>
    public class LoadingViewModel : ObrabexInitViewModel<string>
    {
        private string _message;

        /// <summary>
        /// Message shown on the loading screen
        /// </summary>
        public string Message { get => _message; set => SetProperty(ref _message, value); }

        /// <inheritdoc/>
        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);

            // Read only after base.Initialize has run, so Message picks up NavInfo's value for
            // this navigation. A null NavInfo leaves Message null.
            Message = NavInfo;
        }
    }
}
