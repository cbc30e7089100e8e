/*
 * Signs in to an Exchange server. Login checks the typed credentials against the Exchange mailbox
 * and only then stores them, saves the mailbox type, publishes MailboxConfiguredEvent and moves on
 * to the authentication page. Rejected credentials or an unreachable server end in an alert and
 * leave the user on the page. A server set in managed configuration (SDX_EXCHANGE_SERVER) comes preset.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class ExchangeCredentialsViewModel : ObrabexViewModelBase
    {
        private readonly IMailboxProvider _mailboxProvider;
        private readonly IEventAggregator _eventAggregator;
        private string _email;
        private string _password;
        private string _server;
        private bool _isLoading;

        public ExchangeCredentialsViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger,
            IStringLocalizer localizer, IMailboxProvider mailboxProvider, IEventAggregator eventAggregator)
            : base(navigationService, deviceServices, logger, localizer)
        {
            _mailboxProvider = mailboxProvider;
            _eventAggregator = eventAggregator;
            // A preset server fills the field before the user types. When the managed value is
            // empty or whitespace, CanLogin stays false until a server is typed.
            Server = deviceServices.Settings.GetManagedConfigValue("SDX_EXCHANGE_SERVER");
            // ObservesProperty re-evaluates the command's can-execute whenever CanLogin is raised.
            // Each input setter raises CanLogin, which is how the button enables and disables.
            Login = new DelegateCommand(async () => await DoLogin(), () => CanLogin).ObservesProperty(() => CanLogin);
        }

        public string Email
        {
            get => _email;
            // Prism runs the callback only when the value actually changed, so CanLogin is raised
            // once per real edit.
            set => SetProperty(ref _email, value, () => RaisePropertyChanged(nameof(CanLogin)));
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value, () => RaisePropertyChanged(nameof(CanLogin)));
        }

        public string Server
        {
            get => _server;
            set => SetProperty(ref _server, value, () => RaisePropertyChanged(nameof(CanLogin)));
        }

        public bool IsLoading
        {
            get => _isLoading;
            // IsLoading is part of CanLogin, so the button is disabled while DoLogin runs and a
            // second tap cannot start a parallel login.
            set => SetProperty(ref _isLoading, value, () => RaisePropertyChanged(nameof(CanLogin)));
        }

        /// <summary>
        /// Password is checked only for empty, not whitespace, so a password of spaces passes.
        /// Email and Server must hold a non-space character: an Email of " " keeps Login disabled.
        /// </summary>
        public bool CanLogin => !IsLoading && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrEmpty(Password) && !string.IsNullOrWhiteSpace(Server);

        public ICommand Login { get; }

        private async Task DoLogin()
        {
            IsLoading = true;
            try
            {
                // One credentials object is built and used for both validation and storage, so the
                // stored values are exactly the ones that were checked.
                var credentials = Credentials.CreateTrimmed(Email, Password, Server);
                await _mailboxProvider.GetMailbox(MailboxType.Exchange).ValidateCredentials(credentials);
                // Storing comes only after ValidateCredentials returns without throwing, so
                // rejected credentials are never set or committed.
                DeviceServices.Credentials.SetCredentials(CredentialType.ExchangeCredentials, credentials);
                await DeviceServices.Credentials.Commit(CredentialType.ExchangeCredentials);
                await DeviceServices.Settings.SetMailboxType(MailboxType.Exchange);
                // Published after the mailbox type is saved, so when the event fires the setting
                // already reads Exchange.
                _eventAggregator.GetEvent<MailboxConfiguredEvent>().Publish();
                await NavigationService.NavigateAsync("AuthenticatePage");
            }
            catch (CredentialException e)
            {
                // This catch must stay above the general one; C# would not accept a
                // CredentialException catch placed after catch (Exception).
                Logger.LogWarning(CoreLoggingEventCodes.InvalidCredentials, e, "Exchange credentials were rejected.");
                DeviceServices.Messaging.ShowAlert(Localize("Login failed"),
                    Localize("The email address or password is incorrect. Please try again."), new AlertAction(Localize("Dismiss")));
            }
            catch (Exception e)
            {
                // Any other failure in the try lands here, including errors while storing, saving
                // or navigating, and shows the offline alert.
                Logger.LogWarning(CoreLoggingEventCodes.FailedValidatingOwaCredentials, e, "Failed to connect to Exchange.");
                DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localize("Unable to connect to the server"));
            }
            finally
            {
                // Runs on every path, so the button re-enables after success, rejection or error.
                IsLoading = false;
            }
        }
    }
}
