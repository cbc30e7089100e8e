using System;
using System.Threading.Tasks;

using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using static Obrabex.Mobile.Common.Extensions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;

using Prism.Navigation;

namespace Obrabex.Mobile.Mail.App
{
    /// <summary>
    /// Chooses the app's first page at launch from the stored mailbox type and from whether
    /// identity credentials exist, navigating through Prism's navigation service.
    /// </summary>
    public class MailStartup : IAppStart
    {
        private readonly ILogger _logger;
        private readonly IDeviceServices _deviceServices;
        private readonly INavigationService _navigationService;

        public MailStartup(INavigationService navigationService, ILogger logger,
                           IDeviceServices deviceServices)
        {
            _navigationService = navigationService;
            _logger = logger;
            _deviceServices = deviceServices;
        }

        public async Task NavigateToFirstPage(object navHint = null)
        {
            _logger.LogInformation(CoreLoggingEventCodes.AppStartup, "Navigating to initial view model hint:[{0}]", navHint ?? "<none>");

            var mode = _deviceServices.Settings.GetMailboxType();
            // Because && short-circuits, the credentials lookup runs only when a mailbox type is
            // already stored, so a first launch (Unknown) never queries credentials.
            if (mode != MailboxType.Unknown && await _deviceServices.Credentials.GetCredentials(CredentialType.ObrabexIdentity) == null)
            {
                _logger.Log(LogEventLevel.Error, CoreLoggingEventCodes.AppModeSetWithoutEsiCreds, "App has been used before, but ESI creds are missing");

                // The leading "/" makes this an absolute navigation that resets the page stack,
                // showing the identity page inside a NavigationPage; the mismatch flag and navHint
                // travel with it.
                await _navigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                                                       ObrabexViewModelBase.CreateNavigationParams(new ObrabexIdentityNavigationInfo(null, AuthFlags.IsMailboxTypeMismatch, navHint)));
                // Returning here keeps the switch below from starting a second navigation.
                return;
            }


            switch (mode)
            {
                case MailboxType.Personal:
                    await _navigationService.NavigateAsync("/MainPage",
                                                           ObrabexViewModelBase.CreateNavigationParams(new MainPageNavigationInfo(navHint)));
                    break;

                case MailboxType.ObrabexCompliant:
                case MailboxType.Default:
                    // Without a hint these two types go to AuthenticatePage; with one they go
                    // straight to MainPage carrying it, as Personal always does.
                    if (navHint == null)
                    {
                        await _navigationService.NavigateAsync("/AuthenticatePage");
                    }
                    else
                    {
                        await _navigationService.NavigateAsync("/MainPage",
                                                               ObrabexViewModelBase.CreateNavigationParams(new MainPageNavigationInfo(navHint)));
                    }
                    break;

                // Unknown and any unlisted value land on WelcomePage, and navHint is not passed
                // on.
                case MailboxType.Unknown:
                default:
                    await _navigationService.NavigateAsync("/WelcomePage");
                    break;
            }
        }
    }
}
