/*
 * Converts biometric results to the app's BioAuthStatus and strips the server suffix that
 * AndroidCredentialStore adds to bio-protected credentials.
 */
using System;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.DeviceServices.Droid
{
    public static class Extensions
    {
        public static BioAuthStatus ToBioAuthStatus(this BioAuthenticationResultStatus status)
        {
            switch (status)
            {
                case BioAuthenticationResultStatus.Success:
                    return BioAuthStatus.Success;
                case BioAuthenticationResultStatus.Fail:
                    return BioAuthStatus.Fail;
                case BioAuthenticationResultStatus.UserCancel:
                    return BioAuthStatus.Cancel;
                case BioAuthenticationResultStatus.PasscodeNotSetError:
                    return BioAuthStatus.PasscodeNotSetError;
                case BioAuthenticationResultStatus.TooManyAttempts:
                    return BioAuthStatus.TooManyAttempts;
                default:
                    // Any status not listed throws instead of mapping to a default.
                    throw new ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        public static Credentials ToBioProtectedCredentials(this Credentials credsToParse)
        {
            var email = credsToParse.Email;
            var pass = credsToParse.Password;
            // Removes every "_BioProtected" from the server, e.g. "mail.example_BioProtected"
            // becomes "mail.example"; a null server throws.
            var server =
                credsToParse.Server.Replace($"_{CredentialType.BioProtected}", string.Empty);

            return new Credentials(email, pass, server);
        } 
    }
}
