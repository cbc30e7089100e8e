/*
 * Bridges AndroidX BiometricPrompt callbacks to a Task. The handler serves as the prompt's
 * authentication callback and can also act as a dialog click listener. GetTask returns a task that
 * completes with the first outcome reported. A success also invokes the caller's callback with the
 * raw result, errors are mapped to specific statuses, and a dialog click counts as a user cancel.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using AndroidX.Biometric;
using Obrabex.Mobile.Common.Models;
using Java.Lang;

namespace Obrabex.Mobile.DeviceServices.Droid
{
    public class BioAuthenticationHandler : BiometricPrompt.AuthenticationCallback, IDialogInterfaceOnClickListener
    {
        private readonly TaskCompletionSource<BioAuthenticationResult> _taskCompletionSource;
        private readonly Action<BiometricPrompt.AuthenticationResult> _onAuthenticationSucceededCallback;

        public BioAuthenticationHandler(Action<BiometricPrompt.AuthenticationResult> onAuthenticationSucceededCallback)
        {
            _onAuthenticationSucceededCallback = onAuthenticationSucceededCallback;
            _taskCompletionSource = new TaskCompletionSource<BioAuthenticationResult>();
        }

        public Task<BioAuthenticationResult> GetTask()
        {
            return _taskCompletionSource.Task;
        }

        /// <summary>
        /// Only the first outcome settles the task; later callbacks, such as an error after a
        /// cancel click, are ignored instead of making SetResult throw.
        /// </summary>
        private void SetResultSafe(BioAuthenticationResult result)
        {
            if (!_taskCompletionSource.Task.IsCanceled
                && !_taskCompletionSource.Task.IsCompleted
                && !_taskCompletionSource.Task.IsFaulted)
            {
                _taskCompletionSource.SetResult(result);
            }
        }

        public override void OnAuthenticationSucceeded(BiometricPrompt.AuthenticationResult result)
        {
            base.OnAuthenticationSucceeded(result);

            var r = new BioAuthenticationResult
            {
                Status = BioAuthenticationResultStatus.Success
            };

            // The callback runs before the task is completed, so whatever it does with result
            // happens before awaiters are released.
            _onAuthenticationSucceededCallback?.Invoke(result);
            SetResultSafe(r);
        }

        public override void OnAuthenticationError(int errorCode, ICharSequence errString)
        {
            base.OnAuthenticationError(errorCode, errString);

            // errString can be null, in which case the message becomes empty.
            var errorMessage = errString != null ? errString.ToString() : string.Empty;
            var r = new BioAuthenticationResult
            {
                Status = BioAuthenticationResultStatus.Fail,
                ErrorMessage = errorMessage
            };

            // Every other error code keeps the generic Fail status along with the message.
            if (errorCode == BiometricPrompt.ErrorNoDeviceCredential)
            {
                r.Status = BioAuthenticationResultStatus.PasscodeNotSetError;
            }
            else if (errorCode == BiometricPrompt.ErrorLockout)
            {
                r.Status = BioAuthenticationResultStatus.TooManyAttempts;
            }

            SetResultSafe(r);
        }

        public void OnClick(IDialogInterface dialog, int which)
        {
            var r = new BioAuthenticationResult
            {
                Status = BioAuthenticationResultStatus.UserCancel
            };

            SetResultSafe(r);
        }
    }
}
