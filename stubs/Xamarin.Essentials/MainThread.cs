// Stand-in for Xamarin.Essentials MainThread (the Android build of Xamarin.Essentials): work goes to the
// host's main looper, or runs at once when called on the main thread (or when no host runs, as in tests).
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        /// <summary>
        /// With no main looper every thread counts as the main one, so work runs inline on the
        /// caller; Essentials on a device posts it to the main looper instead.
        /// </summary>
        public static bool IsMainThread => Looper.MainLooper?.IsCurrentThread ?? true;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
            }
            else
            {
                new Handler(Looper.MainLooper).Post(action);
            }
        }

        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() =>
        {
            action();
            return true;
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() =>
            {
                try
                {
                    tcs.TrySetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => InvokeOnMainThreadAsync(async () =>
        {
            await funcTask().ConfigureAwait(false);
            return true;
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => InvokeOnMainThreadAsync<Task<T>>(funcTask).Unwrap();

        public static Task<SynchronizationContext> GetMainThreadSynchronizationContextAsync() =>
            InvokeOnMainThreadAsync(() => SynchronizationContext.Current);
    }
}
