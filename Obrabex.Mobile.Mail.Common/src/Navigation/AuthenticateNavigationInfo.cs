/*
 * Navigation data for the sign-in page: the credential type found invalid, null when none is, an
 * untyped hint, and a settable flag to skip the root biometric check.
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class AuthenticateNavigationInfo : ISkipBioCheckNavigationInfo
    {
        public AuthenticateNavigationInfo(CredentialType? credentialType = null)
        {
            InvalidCredential = credentialType;
        }

        /// <summary>
        /// The credential that was found invalid, if any.
        /// </summary>
        public CredentialType? InvalidCredential { get; }

        public object Hint { get; set; }

        public bool SkipRootBioCheck { get; set; }
    }
}
