/*
 * Collects an activation code for a new account. When Done is tapped, it activates the account
 * with that code unless it is already marked activated, then resets navigation to the identity
 * page with the user's email. Codes are normalized into dash-separated groups of four as they are
 * set. Done is enabled only when the account is already activated or a code without a '?' has been
 * entered. The command observes AccountActivated and ActivationCode, so its enabled state follows
 * edits. Any failure is shown as an alert and logged against the email.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows.Input;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Common;
using Prism.Navigation;
using MathEx = System.Math;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// This viewmodel handles user input for creating ObrabexAccount account, including input of
    /// activation token / pin.
    /// </summary>
    [SuppressMessage("Redundancy", "AV2403:Use interface instead of implementation.", Justification = "Internal class implementation typing.")]
    public class ObrabexAccountActivationViewModel : ObrabexInitViewModel<AccountRegistrationInfo>
    {
        private readonly IAnalyticsService _analyticsService;
        private readonly IDeviceServices _deviceServices;
        private readonly IEsiAccountServices _esiAccountServices;
        private readonly IStringLocalizer _localizer;
        private readonly ILogger _logger;
        private readonly INavigationService _navigationServices;
        private bool _accountActivated;
        private bool _activationCodeEntered;
        private bool _activatedSwitchOn;
        private string _activationCode;
        private string _email;
        private readonly DelegateCommand _doneCommand;

        public ObrabexAccountActivationViewModel(INavigationService navigationService, IEsiAccountServices accountServices,
            IDeviceServices deviceServices, IStringLocalizer localizer, ILogger logger, IAnalyticsService analyticsService)
        {
            _navigationServices = navigationService;
            _esiAccountServices = accountServices;
            _deviceServices = deviceServices;
            _localizer = localizer;
            _logger = logger;
            _analyticsService = analyticsService;
            // ObservesProperty makes the command re-evaluate canRegister whenever either property
            // raises PropertyChanged.
            _doneCommand = new DelegateCommand(OnDone, canRegister).ObservesProperty(() => AccountActivated).ObservesProperty(() => ActivationCode);
        }

        public bool AccountActivated
        {
            get => _accountActivated;
            set
            {
                if (value == _accountActivated)
                {
                    return;
                }

                _accountActivated = value;
                RaisePropertyChanged();
                // The switch state mirrors the activated flag on every change. Setting
                // ActivatedSwitchOn directly does not change AccountActivated.
                ActivatedSwitchOn = _accountActivated;
                RaisePropertyChanged(nameof(CanRegister));
            }
        }

        public bool ActivatedSwitchOn
        {
            get => _activatedSwitchOn;
            set => SetProperty(ref _activatedSwitchOn, value);
        }

        public string ActivationCode
        {
            get => _activationCode;
            set
            {
                if (value == _activationCode)
                {
                    return;
                }

                _activationCode = value;
                // The early return compares raw input with the stored, already formatted code. For
                // example, 'abcdefgh' is stored as 'abcd-efgh', and setting 'abcd-efgh' again
                // returns early.
                _activationCode = FormatCode(_activationCode);
                RaisePropertyChanged();
                // Reads the formatted value, so input made only of spaces and dashes becomes empty
                // and counts as not entered.
                ActivationCodeEntered = !string.IsNullOrEmpty(ActivationCode);
                RaisePropertyChanged(nameof(CanRegister));
            }
        }

        public bool ActivationCodeEntered
        {
            get => _activationCodeEntered;
            set => SetProperty(ref _activationCodeEntered, value);
        }

        /// <summary>
        /// Mirrors the command's CanExecute. The setters raise PropertyChanged for it by name,
        /// since it has no setter of its own.
        /// </summary>
        public bool CanRegister => _doneCommand.CanExecute();

        public ICommand Done => _doneCommand;

        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }

        public override void Initialize(INavigationParameters navigationParameters)
        {
            base.Initialize(navigationParameters);
            Email = NavInfo.Email;
        }

        private bool canRegister()
        {
            // Contains runs only when ActivationCodeEntered is true, which the ActivationCode
            // setter sets only for a non-empty code. A '?' anywhere in the code blocks
            // registration.
            return AccountActivated || (ActivationCodeEntered && !ActivationCode.Contains("?"));
        }

        [SuppressMessage("Performance", "VSTHRD100: Avoid async void methods", Justification = "Task only called once.")]
        [SuppressMessage("Performance", "AV1755:Async method name should end with Async", Justification = "Task is only called once.")]
        [SuppressMessage("Usage", "VSTHRD101:Avoid unsupported async delegates", Justification = "Unsupported against async void, but it is only called once.")]
        private async void OnDone()
        {
            try
            {
                if (!AccountActivated)
                {
                    // Skipped when the account is already activated, so the page can go on to the
                    // identity step without a code.
                    _esiAccountServices.ActivateAccount(ActivationCode);
                }

                // After the account is created, send the user to the Obrabex Switch
                // IndetityPage so that the user may input an identity (username and password).
                await _analyticsService.RaiseEvent("AccountCreated");
                // The leading slash makes this an absolute Prism navigation that replaces the
                // navigation stack, so the activation page is no longer on it.
                await _navigationServices.NavigateAsync(
                    "/NavigationPage/ObrabexIdentityPage",
                    CreateNavigationParams(new ObrabexIdentityNavigationInfo(
                        new Credentials(NavInfo.Email))));
            }
            catch (Exception exception)
            {
                var msg = _localizer.Localize("The server could not be reached, it is not possible to create an account at this time. Please try again later.");
                if (exception is AccountException accountEx)
                {
                    // An account error may carry a more specific UI message. The generic
                    // unreachable-server text is passed as the fallback.
                    msg = accountEx.GetUiMessageFromAccountException(msg);
                }
                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Error"), _localizer.Localize(msg),
                                                        new AlertAction(_localizer.Localize("Dismiss")));
                _logger.FailedToActivateObrabexAccount(exception, NavInfo.Email);
            }
        }

        private static string FormatCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return code;
            }

            code = code.Replace(" ", "");
            code = code.Replace("-", "");
            if (string.IsNullOrWhiteSpace(code))
            {
                return code;
            }

            var sb = new StringBuilder();

            // Runs once per group of four characters, rounding up. For example, a 10-character
            // code gives ceil(2.5) = 3 passes.
            for (var i = 0; i < Math.Ceiling(code.Length / 4F); i++)
            {
                // The last group may be shorter than four. For 'abcdefghij', pass 2 takes min(12,
                // 10) - 8 = 2 characters, giving 'ij'.
                var strLength = MathEx.Min((i * 4) + 4, code.Length) - (i * 4);
                var output = code.Substring(i * 4, strLength);
                sb.Append(output);
                sb.Append('-');
            }
            // The loop appends a dash after every group, so this removes the trailing one. For
            // example, 'abcdefghij' ends as 'abcd-efgh-ij'.
            if (sb[sb.Length - 1] == '-')
            {
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }
    }

}
