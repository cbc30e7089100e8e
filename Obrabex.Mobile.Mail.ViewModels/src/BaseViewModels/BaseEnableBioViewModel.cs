/*
 * Shared flow for screens that turn on biometric sign-in. PerformBioCheck runs an explicit
 * biometric scan only when the credential store does not scan by itself on save. It then saves the
 * user name, password and server from the navigation info as biometric-protected credentials. Only
 * when both steps succeed does it mark biometric auth as enabled, raise an analytics event and
 * move on to the page named in the navigation info. Otherwise it shows an alert whose text comes
 * from the failing step's status.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Navigation;
using Prism.Navigation;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.ViewModels.BaseViewModels
{
    public abstract class BaseEnableBioViewModel : ObrabexAsyncNavViewModel<EnableBioNavigationInfo>
    {
        /// <summary>
        /// Used here only to record the BioAuthEnabled event; derived screens can use it too.
        /// </summary>
        protected readonly IAnalyticsService AnalyticsService;

        protected BaseEnableBioViewModel(
            INavigationService navigationService,
            IDeviceServices deviceServices,
            ILogger logger,
            IStringLocalizer stringLocalizer,
            IAnalyticsService analyticsService) : base(navigationService, deviceServices, logger, stringLocalizer)
        {
            AnalyticsService = analyticsService;
        }

        protected async Task PerformBioCheck()
        {
            var allGood = true;
            var errorMessage = string.Empty;

            // When saving triggers its own scan, the explicit one is skipped and any scan failure
            // arrives through the save step's status instead.
            if (!DeviceServices.Credentials.PerformsImplicitBioScanOnSave)
            {
                var result = await DeviceServices.DeviceInteraction.PerformBioScan(
                    "Obrabex Secure Mail", "Device authentication is required to enable this feature.", false);

                // A failed or cancelled scan records its message and causes the save to be
                // skipped.
                if (!result.Authenticated)
                {
                    allGood = false;
                    errorMessage = GetErrorMessage(result.Status);
                }
            }

            if (allGood)
            {

                var status = await DeviceServices.Credentials.SaveBioProtectedCredentials(
                    new Credentials(NavInfo.UserName, NavInfo.Password, NavInfo.Server));

                // Any status other than BioAuthStatus.Value counts as failure and is mapped to a
                // message by the BioAuthStatus overload.
                if (status != BioAuthStatus.Value)
                {
                    allGood = false;
                    errorMessage = GetErrorMessage(status);
                }
            }

            if (allGood)
            {
                // This means that success was returned on eiher the implict or explicit call
                // to save the credentials bio protected. Now save the setting to denote bio
                // auth being enabled and carry on with the navigation
                await DeviceServices.Settings.SetBioAuthEnabled(BioAuthState.Enabled);

                // Bio was successfully setup - send analytics event
                await AnalyticsService.RaiseEvent("BioAuthEnabled");

                await PerformOnwardsNavigation(true);
            }
            else
            {
                // If we didnt return Success, something bad happened
                DeviceServices.Messaging.ShowAlert("Device authentication failed",
                    errorMessage, new AlertAction("Dismiss"));
            }
        }

        /// <summary>
        /// Maps the save step's status to localized alert text; LockedOut points the user to
        /// signing in with their Obrabex ID, and unlisted values fall back to the generic failure
        /// text.
        /// </summary>
        private string GetErrorMessage(BioAuthStatus status)
        {
            switch (status)
            {
                case BioAuthStatus.Failed:
                    return Localizer.Localize("Device authentication failed. Please try again.");
                case BioAuthStatus.LockedOut:
                    return Localizer.Localize(
                        "Device authentication failed with too many attempts. Please login with your Obrabex ID and password. Please try again.");
                case BioAuthStatus.Cancelled:
                    return Localizer.Localize("Device authentication was cancelled. Please try again.");
                default:
                    return Localizer.Localize("Device authentication failed. Please try again.");
            }
        }
        /// <summary>
        /// Same mapping for the explicit scan's result status; the implicit-scan and unknown errors
        /// share the generic text, and NeedsReauthentication has its own.
        /// </summary>
        private string GetErrorMessage(BioAuthenticationResultStatus status)
        {
            switch (status)
            {
                case BioAuthenticationResultStatus.ImplicitScanFailed:
                case BioAuthenticationResultStatus.ImplicitScanFailedSecureStoreNotInitialized:
                case BioAuthenticationResultStatus.UnknownError:
                    return Localizer.Localize("Device authentication failed. Please try again.");
                case BioAuthenticationResultStatus.LockedOut:
                    return Localizer.Localize(
                        "Device authentication failed with too many attempts. Please login with your Obrabex ID and password. Please try again.");
                case BioAuthenticationResultStatus.Cancelled:
                    return Localizer.Localize("Device authentication was cancelled. Please try again.");
                case BioAuthenticationResultStatus.NeedsReauthentication:
                    return Localizer.Localize("Device authentication requires biometric verification. Please try again.");
                default:
                    return Localizer.Localize("Device authentication failed. Please try again.");
            }
        }

        /// <summary>
        /// Without nested navigation info it navigates by page name alone. Otherwise it sets
        /// SkipRootBioCheck on that info to recentlyAuthenticated and passes it along;
        /// PerformBioCheck passes true, so the destination knows a scan has just succeeded.
        /// </summary>
        protected virtual async Task PerformOnwardsNavigation(bool recentlyAuthenticated = false)
        {
            if (NavInfo.NavigationInfo == null)
            {
                await NavigationService.NavigateAsync(NavInfo.NavigationPage);
            }
            else
            {
                NavInfo.NavigationInfo.SkipRootBioCheck = recentlyAuthenticated;
                await NavigationService.NavigateAsync(NavInfo.NavigationPage,
                    CreateNavigationParams(NavInfo.NavigationInfo));
            }
        }
    }
}
