// Stand-in for Android.App.Service and IntentService (Mono.Android): each StartService hands its intent to
// OnHandleIntent on the service's one worker thread, one intent after another; the process waits for it.
using System;
using System.Threading.Tasks;
using Android.Content;

namespace Android.App
{
    public abstract class Service : ContextWrapper
    {
        protected Service() : base(null)
        {
        }

        internal abstract void Start(Intent intent);

        internal virtual bool Running => false;
    }

    public abstract class IntentService : Service
    {
        Task _worker = Task.CompletedTask;

        protected abstract void OnHandleIntent(Intent intent);

        internal override bool Running => !_worker.IsCompleted;

        internal override void Start(Intent intent)
        {
            lock (this)
            {
                _worker = _worker.ContinueWith(_ =>
                {
                    try
                    {
                        OnHandleIntent(intent);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[os] {GetType().Name} failed: {ex}");
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}
