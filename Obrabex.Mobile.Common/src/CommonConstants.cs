/*
 * Fixed user-facing strings for the device-authentication prompts: titles, the reasons shown in
 * the system dialog, failure messages for each outcome and the labels for follow-up buttons.
 * Because these are const, their values are copied into any calling assembly at build time, so a
 * wording change needs those callers rebuilt.
 */
namespace Obrabex.Mobile.Common
{
    public static class CommonConstants
    {
        /// <summary>
        /// Nested class that only groups the device-authentication texts; it holds no state and its
        /// members are reached as CommonConstants.BioAuth.Name.
        /// </summary>
        public class BioAuth
        {
            public const string RequestTitle = "Obrabex Secure Mail";
            public const string Dismiss = "Dismiss";
            public const string BioAuthDisabledTitle = "Device authentication disabled";
            public const string BioAuthFailedTitle = "Device authentication failed";

            public const string StartupReason = "Use device authentication to unlock the app.";
            /// <summary>
            /// Several messages end with the same sentence that ManualLoginRequired holds alone, so
            /// changing that wording means editing each of them.
            /// </summary>
            public const string StartupFailedMessage = "It was not possible to use device authentication at this time. Please login with your Obrabex ID and password.";

            public const string BioAuthDisabledMessage = "Your device or policy settings no longer allow device authentication. Please login with your Obrabex ID and password.";
            public const string ManualLoginRequired = "Please login with your Obrabex ID and password.";
            public const string BioAuthFailedGeneric = "Device authentication failed.";
            public const string BioAuthFailedTooManyAttempts = "Device authentication failed with too many attempts. Please login with your Obrabex ID and password.";
            public const string BioAuthFailedBioDataChanged = "Device authentication data is not recognised. Please login with your Obrabex ID and password.";

            public const string RetrieveCredentialsReason = "Device authentication is required to proceed.";

            public const string StoreCredentialsReason = "Device authentication is required to enable this feature.";

            // Used for retrieval failure follow up
            public const string PleaseTryAgainNoThanks = "Please try again.";
            /// <summary>
            /// PleaseTryAgainNoThanks holds only "Please try again."; Retry is the matching button
            /// label.
            /// </summary>
            public const string Retry = "Retry";

            // Used for initial failure where manual credentials necessary. Or in follow up after failed retries
            public const string Login = "Login";
            public const string RetryLoginRequired = "Please try again or login using your Obrabex ID and password.";

            public const string BioAuthFailedCancelled = "Device authentication was cancelled.";
            public const string BioAuthFailedPinNotSupported = "Device authentication requires biometric verification.";
        }
    }
}
