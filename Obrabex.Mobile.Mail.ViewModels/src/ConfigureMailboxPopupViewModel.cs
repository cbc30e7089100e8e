using System;
using System.Windows.Input;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// Business logic for the popup that is displayed to ask the user if they would like to configure their mailbox.
    /// </summary>
    public class ConfigureMailboxPopupViewModel : ObrabexViewModelBase
    {
        /// <summary>
        /// The analytics service used for raising events to determine click-through-rates in our local analytics.
        /// </summary>
        private readonly IAnalyticsService _analyticsService;

        /// <summary>
        /// The command that is raised when we want to configure the mailbox.
        /// </summary>
        private readonly DelegateCommand _configureMailbox;

        /// <summary>
        /// The device services.
        /// </summary>
        private readonly IDeviceServices _deviceServices;

        /// <summary>
        /// The command that is raised when we skip configuring the mailbox.
        /// </summary>
        private readonly DelegateCommand _skipConfigureMailbox;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigureMailboxPopupViewModel"/> class.
        /// </summary>
        /// <param name="navigationService">
        ///     The navigation service.
        ///     <see href="https://github.com/PrismLibrary/Prism/wiki/Xamarin.Forms-Navigation-Overview">
        ///         Navigation
        ///         Service
        ///     </see>
        /// </param>
        /// <param name="analyticsService">
        ///     The analytics service used for raising events to determine click-through-rates in our
        ///     local analytics.
        /// </param>
        /// <param name="deviceServices">The device services.</param>
        public ConfigureMailboxPopupViewModel(
            INavigationService navigationService,
            IAnalyticsService analyticsService,
            IDeviceServices deviceServices)
            : base(navigationService)
        {
            _analyticsService = analyticsService;
            _deviceServices = deviceServices;

            _configureMailbox = new DelegateCommand(OnConfigureMailbox);
            _skipConfigureMailbox = new DelegateCommand(OnSkipConfigureMailbox);
        }

        /// <summary>
        /// The command that is raised when we want to configure the mailbox.
        /// </summary>
        public ICommand ConfigureMailbox => _configureMailbox;

        /// <summary>
        /// The command that is raised when we skip configuring the mailbox.
        /// </summary>
        public ICommand SkipConfigureMailbox => _skipConfigureMailbox;

        /// <summary>
        /// Raised when the user wants to configure the mailbox.
        /// </summary>
        private async void OnConfigureMailbox()
        {
            // Analytics for this event - Configured
            await _analyticsService.RaiseEvent("ConfigureMailboxPrompt", "ConfigureMailboxPromptResponse", "Configured");

            await NavigationService.NavigateAsync("ConfigureMailboxPage");
        }

        /// <summary>
        /// Raised when the user wants to skip configuring their mailbox.
        /// </summary>
        private async void OnSkipConfigureMailbox()
        {
            // Analytics for this event - Skipped
            await _analyticsService.RaiseEvent("ConfigureMailboxPrompt", "ConfigureMailboxPromptResponse", "Skipped");

            await _deviceServices.Settings.SetValueAsBool("SDX_DISMISSED_CONFIGURE_MAILBOX", true);
        }
    }
}
