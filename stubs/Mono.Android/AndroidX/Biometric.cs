// Stand-in for AndroidX.Biometric (Xamarin.AndroidX.Biometric): the stand-in device has a fingerprint
// enrolled. A scan matches only when the setting OBRABEX_BIOMETRIC (an environment variable) is "match";
// otherwise the user cancels the prompt. Authenticate reports on the main thread, saying so on screen.
using System;
using Android.Content;
using Android.OS;

namespace AndroidX.Biometric
{
    public class BiometricManager : Java.Lang.Object
    {
        public const int BiometricSuccess = 0;
        public const int BiometricErrorHwUnavailable = 1;
        public const int BiometricErrorNoneEnrolled = 11;
        public const int BiometricErrorNoHardware = 12;

        public static BiometricManager From(Context context) => new BiometricManager();

        /// <summary>
        /// This always reports success, whatever the device, unlike AndroidX, which checks the
        /// hardware and the enrolled biometrics.
        /// </summary>
        public int CanAuthenticate() => BiometricSuccess;
    }

    public class BiometricPrompt : Java.Lang.Object
    {
        public const int ErrorCanceled = 5;
        public const int ErrorLockout = 7;
        public const int ErrorUserCanceled = 10;
        public const int ErrorNegativeButton = 13;
        public const int ErrorNoDeviceCredential = 14;

        readonly Java.Util.Concurrent.IExecutor _executor;
        readonly AuthenticationCallback _callback;

        public BiometricPrompt(AndroidX.Fragment.App.FragmentActivity activity, Java.Util.Concurrent.IExecutor executor, AuthenticationCallback callback)
        {
            _executor = executor;
            _callback = callback;
        }

        /// <summary>
        /// No prompt is shown and nothing waits for the user. The result is handed to the executor
        /// at once, and OnAuthenticationFailed is never called.
        /// </summary>
        public void Authenticate(PromptInfo info)
        {
            if (Environment.GetEnvironmentVariable("OBRABEX_BIOMETRIC") == "match")
            {
                Console.WriteLine($"[biometric] {info.Title}: fingerprint accepted");
                _executor.Execute(new Runnable(() => _callback.OnAuthenticationSucceeded(new AuthenticationResult())));
                return;
            }

            Console.WriteLine($"[biometric] {info.Title}: cancelled");
            _executor.Execute(new Runnable(() => _callback.OnAuthenticationError(ErrorUserCanceled, new Java.Lang.String("Authentication cancelled"))));
        }

        /// <summary>
        /// This does nothing in this stub, since Authenticate has already handed its result to the
        /// executor.
        /// </summary>
        public void CancelAuthentication()
        {
        }

        sealed class Runnable : Java.Lang.Object, Java.Lang.IRunnable
        {
            readonly Action _action;

            public Runnable(Action action)
            {
                _action = action;
            }

            public void Run() => _action();
        }

        public abstract class AuthenticationCallback : Java.Lang.Object
        {
            public virtual void OnAuthenticationSucceeded(AuthenticationResult result)
            {
            }

            public virtual void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence errString)
            {
            }

            public virtual void OnAuthenticationFailed()
            {
            }
        }

        public class AuthenticationResult : Java.Lang.Object
        {
        }

        public class PromptInfo : Java.Lang.Object
        {
            public string Title { get; private set; }

            public string Subtitle { get; private set; }

            public string Description { get; private set; }

            public string NegativeButtonText { get; private set; }

            public class Builder : Java.Lang.Object
            {
                readonly PromptInfo _info = new PromptInfo();

                public Builder SetTitle(string title)
                {
                    _info.Title = title;
                    return this;
                }

                public Builder SetSubtitle(string subtitle)
                {
                    _info.Subtitle = subtitle;
                    return this;
                }

                public Builder SetDescription(string description)
                {
                    _info.Description = description;
                    return this;
                }

                public Builder SetNegativeButtonText(string text)
                {
                    _info.NegativeButtonText = text;
                    return this;
                }

                public Builder SetConfirmationRequired(bool required) => this;

                /// <summary>
                /// This stub does no checks, unlike AndroidX, which throws IllegalArgumentException
                /// when the title or the negative button text is missing or empty.
                /// </summary>
                public PromptInfo Build() => _info;
            }
        }
    }
}
