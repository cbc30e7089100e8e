/*
 * Runs the Android biometric check: GetAvailabilityAsync turns the BiometricManager's answer into
 * a BioAvailability, and AuthenticateAsync shows the system BiometricPrompt over the current
 * activity. The prompt's callbacks go to a BioAuthenticationHandler, and the task that handler
 * gives out is the one AuthenticateAsync returns, so the caller's await completes through the
 * handler.
 */
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using AndroidX.Biometric;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Xamarin.Essentials;

namespace Obrabex.Mobile.DeviceServices.Droid
{
    /// <summary>
    /// The device's biometric check: the system's biometric prompt over the current activity, its
    /// answer taken by a <see cref="BioAuthenticationHandler"/>.
    /// </summary>
    public class AndroidBioImplementation : IBioAuthentication
    {
        public Task<BioAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false)
        {
            // Only a success counts as Available; no enrolled biometric, and missing or
            // unavailable hardware, get their own values, any other code gives Unknown.
            // allowAlternativeAuthentication is not read.
            switch (BiometricManager.From(Application.Context).CanAuthenticate())
            {
                case BiometricManager.BiometricSuccess:
                    return Task.FromResult(BioAvailability.Available);
                case BiometricManager.BiometricErrorNoneEnrolled:
                    return Task.FromResult(BioAvailability.NoFingerprint);
                case BiometricManager.BiometricErrorNoHardware:
                case BiometricManager.BiometricErrorHwUnavailable:
                    return Task.FromResult(BioAvailability.NoSensor);
                default:
                    return Task.FromResult(BioAvailability.Unknown);
            }
        }

        public Task<BioAuthenticationResult> AuthenticateAsync(BioAuthenticationRequestConfiguration configuration, CancellationToken cancellationToken)
        {
            // BiometricPrompt needs a FragmentActivity; the cast throws if the current activity is
            // of another kind.
            var activity = (FragmentActivity)Platform.CurrentActivity;
            var handler = new BioAuthenticationHandler(null);
            var prompt = new BiometricPrompt(activity, ContextCompat.GetMainExecutor(activity), handler);
            // Without a cancel title in the configuration the negative button reads "Cancel", as
            // the prompt needs negative button text.
            var promptInfo = new BiometricPrompt.PromptInfo.Builder()
                .SetTitle(configuration.Title)
                .SetDescription(configuration.Reason)
                .SetNegativeButtonText(configuration.CancelTitle ?? "Cancel")
                .SetConfirmationRequired(configuration.ConfirmationRequired)
                .Build();

            // Registered before the prompt is shown so cancelling the token dismisses it; a token
            // already cancelled runs the callback at once.
            cancellationToken.Register(prompt.CancelAuthentication);
            prompt.Authenticate(promptInfo);
            return handler.GetTask();
        }
    }
}
