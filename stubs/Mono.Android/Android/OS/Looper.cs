// Stand-in for Android.OS.Looper and Handler (Mono.Android). The main thread's loop is the host's (the
// launcher hands in how to post to it and how to tell its thread); without a host, as in tests, the main
// looper is absent.
using System;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        readonly Action<Action> _post;
        readonly Func<bool> _isCurrentThread;

        Looper(Action<Action> post, Func<bool> isCurrentThread)
        {
            _post = post;
            _isCurrentThread = isCurrentThread;
        }

        public static Looper MainLooper { get; private set; }

        public bool IsCurrentThread => _isCurrentThread();

        /// <summary>Called by the host: the main thread's loop.</summary>
        internal static void PrepareMainLooper(Action<Action> post, Func<bool> isCurrentThread) =>
            MainLooper = new Looper(post, isCurrentThread);

        internal bool Enqueue(Action action, long delayMillis)
        {
            if (delayMillis <= 0)
            {
                _post(action);
                return true;
            }

            Timer timer = null;
            timer = new Timer(_ =>
            {
                timer.Dispose();
                _post(action);
            }, null, delayMillis, Timeout.Infinite);
            return true;
        }
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper)
        {
            Looper = looper;
        }

        public Looper Looper { get; }

        public bool Post(Action action) => Looper.Enqueue(action, 0);

        public bool PostDelayed(Action action, long delayMillis) => Looper.Enqueue(action, delayMillis);
    }
}
