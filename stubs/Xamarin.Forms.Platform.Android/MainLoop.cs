// Headless stand-in for the Android main thread and its looper: a queue of work that the host runs on one
// thread (Run, or RunUntilIdle for short runs and tests). Device.BeginInvokeOnMainThread, Device timers
// and awaits started on the main thread (through its SynchronizationContext) all post to it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Xamarin.Forms.Platform.Android
{
    public static class MainLoop
    {
        private static readonly BlockingCollection<Action> s_queue = new BlockingCollection<Action>();
        private static Thread s_mainThread;
        private static bool s_quit;

        public static bool IsMainThread => Thread.CurrentThread == s_mainThread;

        public static void Post(Action action) => s_queue.Add(action);

        // Runs the queue until Quit is called or the token is cancelled.
        public static void Run(CancellationToken cancellationToken = default)
        {
            Attach();
            s_quit = false;
            try
            {
                while (!s_quit)
                    s_queue.Take(cancellationToken)();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        // Runs the queue until nothing has been posted for quietMilliseconds.
        public static void RunUntilIdle(int quietMilliseconds = 100)
        {
            Attach();
            while (s_queue.TryTake(out var action, quietMilliseconds))
                action();
        }

        public static void Quit() => Post(() => s_quit = true);

        // The thread that runs the loop is the main thread.
        private static void Attach()
        {
            s_mainThread = Thread.CurrentThread;
            if (!(SynchronizationContext.Current is MainLoopSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new MainLoopSynchronizationContext());
        }

        private sealed class MainLoopSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
