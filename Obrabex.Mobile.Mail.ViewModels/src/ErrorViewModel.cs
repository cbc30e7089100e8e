/*
 * The error page: Message says what failed, ErrorInfo is the error's own message and FullDetails,
 * shown on request, the app version and the whole error.
 */
using System;
using System.Windows.Input;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// Each text below is filled once, in Initialize, from the navigation info; in the shown code
    /// only ShowDetailsCommand changes any state after that.
    /// </summary>
    public class ErrorViewModel : ObrabexInitViewModel<ErrorViewNavigationInfo>
    {
        private readonly IAppSettings _appSettings;
        private string _message;
        private string _errorInfo;
        private string _fullDetails;
        private bool _showDetails;

        public ErrorViewModel(IAppSettings appSettings)
        {
            _appSettings = appSettings;
            // Only sets ShowDetails to true, which turns CanShowDetails false, so the control that
            // offers the details can hide once they are shown.
            ShowDetailsCommand = new DelegateCommand(() => ShowDetails = true);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string ErrorInfo
        {
            get => _errorInfo;
            set => SetProperty(ref _errorInfo, value);
        }

        public string FullDetails
        {
            get => _fullDetails;
            set
            {
                SetProperty(ref _fullDetails, value);
                // CanShowDetails is computed from FullDetails and ShowDetails, so both setters
                // raise it; without this a binding would keep the stale value.
                RaisePropertyChanged(nameof(CanShowDetails));
            }
        }

        public bool ShowDetails
        {
            get => _showDetails;
            set
            {
                SetProperty(ref _showDetails, value);
                RaisePropertyChanged(nameof(CanShowDetails));
            }
        }

        /// <summary>
        /// Example: after a crash FullDetails holds "Version …" plus the exception, so this is true
        /// until the command runs, then false. With no exception, FullDetails is null and this
        /// stays false.
        /// </summary>
        public bool CanShowDetails => !ShowDetails && !string.IsNullOrEmpty(FullDetails);

        public ICommand ShowDetailsCommand { get; }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);
            Message = NavInfo?.Message;
            ErrorInfo = NavInfo?.Exception?.Message;
            // Interpolating the exception uses its ToString, which gives its type, message and
            // stack trace. That text follows the version line. Every NavInfo read uses ?., so a
            // missing NavInfo leaves all three texts null.
            FullDetails = NavInfo?.Exception == null
                ? null
                : $"Version {_appSettings.GetAppVersion()}{Environment.NewLine}{NavInfo.Exception}";
        }
    }
}
