/*
 * Lets the user choose how to set up the mailbox. The Exchange option just navigates to the
 * credentials page. The Office 365 option first shows an alert about the subscription requirement
 * and starts sign-in only if the user taps Login. Sign-in requests a token for both the EWS and
 * Graph scopes in one interactive call, then saves the mailbox type, publishes
 * MailboxConfiguredEvent and moves on to the authentication page. IsLoading turns on only after
 * the interactive call returns, and it is always cleared when the attempt ends, whether it
 * succeeded or failed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Mail.Common;
using static Obrabex.Mobile.Mail.Common.Constants;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{

    public class ConfigureMailboxViewModel : ObrabexInitViewModel<StartupNavigationInfo>
    {
        private readonly IDeviceServices _deviceServices;
        private readonly IEventAggregator _eventAggregator;
        private readonly DelegateCommand _exchangeCommand;
        private readonly IStringLocalizer _localizer;
        private readonly ILogger _logger;
        private readonly DelegateCommand _o365Command;

        private bool _isLoading;

        [SuppressMessage("Functionality", "AV1553:Do not use optional parameters.", Justification = "Prism NavigationAware logic")]
        [SuppressMessage("Usage", "AV2310:Code contains a call to a member / construct marked as deprecated.", Justification = "Prism v7")]
        public ConfigureMailboxViewModel(INavigationService navigationService, IDeviceServices deviceServices,
            ILogger logger, IStringLocalizer localizer, IEventAggregator eventAggregator) : base(navigationService)
        {
            _deviceServices = deviceServices;
            _logger = logger;
            _localizer = localizer;
            _eventAggregator = eventAggregator;
            _exchangeCommand = new DelegateCommand(async () => await NavigationService.NavigateAsync("ExchangeCredentialsPage"));
            // The alert is the only route into O365Authentication. Cancel has no callback, so
            // dismissing the alert leaves the user on this page.
            _o365Command = new DelegateCommand(() =>
            {
                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Office 365 subscription required"),
                    _localizer.Localize("You will require and active Office 365 Work or School account to continue." + Environment.NewLine + Environment.NewLine +
                                        "Personal Office 365 accounts and other providers, such as Gmail and Outlook.com are not currently supported in Obrabex Mail."),
                    new AlertAction(_localizer.Localize("Login"), ActionType.Default, async () => await O365Authentication()),
                    new AlertAction(_localizer.Localize("Cancel"), ActionType.Cancel));
            });
        }

        public ICommand ExchangeTouched => _exchangeCommand;

        public ICommand O365Touched => _o365Command;

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        [SuppressMessage("Usage", "VSTHRD101:Avoid unsupported async delegates", Justification = "Optimising network calls.")]
        private async Task O365Authentication()
        {
            try
            {
                var ewsScopes = Scopes.EWS;
                var graphScopes = Scopes.GraphAPI;
                // Both scope lists are joined into one array so a single interactive call requests
                // EWS and Graph scopes together. Concat keeps any scope that appears in both
                // lists.
                var combinedArray = ewsScopes.Concat(graphScopes).ToArray();
                await _deviceServices.MSALAuthenticationProvider.GetAccessTokenInteractively(combinedArray);
                // This is set only after the interactive call returns, so the loading state covers
                // saving settings and navigating, not the sign-in prompt itself. If that call
                // throws, IsLoading never becomes true.
                IsLoading = true;
                await _deviceServices.Settings.SetMailboxType(MailboxType.Office365);
                // The event is published only once the mailbox type has been saved. If
                // SetMailboxType throws, both the event and the navigation are skipped.
                _eventAggregator.GetEvent<MailboxConfiguredEvent>().Publish();
                await NavigationService.NavigateAsync("AuthenticatePage");
            }
            catch (Exception ex)
            {
                const string localizedMessage = "There was an error processing your Office 365 authentication request. Please try again.";
                // Every failure is logged, including a user cancel, before the code decides
                // whether to show an alert.
                _logger.MSALAuthenticationFailed(ex);
                switch (ex)
                {
                    case MSALAuthenticationException authEx:
                        // A user cancel ends quietly with no alert. Any other MSAL event code gets
                        // the same alert as a general exception.
                        if (authEx.EventCode == MSALAuthenticationEventCodes.UserCancelledAuthentication)
                        {
                            break;
                        }
                        _deviceServices.Messaging.ShowAlert(_localizer.Localize("Authentication error"),
                            _localizer.Localize(localizedMessage), new AlertAction(_localizer.Localize("Dismiss")));
                        break;
                    default:
                        _deviceServices.Messaging.ShowAlert(_localizer.Localize("Authentication error"),
                            _localizer.Localize(localizedMessage), new AlertAction(_localizer.Localize("Dismiss")));
                        break;
                }
            }
            finally
            {
                // Runs after success, failure or cancel, so the loading state never stays on after
                // an attempt.
                IsLoading = false;
            }
        }
    }

}
