/*
 * Stands in for mobile application management on builds without it: it reports no enrollment, an
 * empty enrolled account and no MAM support, and every operation that would act on MAM throws
 * NotSupportedException.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Hints;

namespace Obrabex.Mobile.Mail.Services
{
    public class MAMDisabledProvider : IMAMProvider
    {
        public bool IsEnrolled => false;
        public string EnrolledAccount => string.Empty;
        /// <summary>
        /// Never assigned here, so it stays null.
        /// </summary>
        public OpenContainerStartupHint SignInSuccessCallbackHint { get; }

        public void LoginAndEnrollAccount(string identity, OpenContainerStartupHint hint = null)
        {
            throw new System.NotSupportedException("This build of the app doesn't support Mobile Application Management");
        }

        public void Logout(string identity)
        {
            throw new System.NotSupportedException("This build of the app doesn't support Mobile Application Management");
        }

        public string GetConfigValue(string key)
        {
            throw new System.NotSupportedException("This build of the app doesn't support Mobile Application Management");
        }
        /// <summary>
        /// AnalyticsService reads this into its "Intune" property, which is then "False".
        /// </summary>
        public bool IsMAMSupported => false;
    }
}
