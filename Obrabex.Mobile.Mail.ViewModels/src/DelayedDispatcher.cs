/*
 * Wraps a System.Timers.Timer whose Elapsed handler posts the given action to the main thread
 * through IMainThread. This lets the action touch the UI even though the timer fires on a
 * thread-pool thread.
 */
using System;
using Xamarin.Essentials.Interfaces;

namespace Obrabex.Mobile.Mail.ViewModels
{
    using Timer = System.Timers.Timer;

    /// <summary>
    /// A timer that runs an action on the main thread when
    /// completed.
    /// </summary>
    public sealed class DelayedDispatcher : IDisposable
    {
        private readonly IMainThread _mainThread;
        private readonly TimeSpan _delay;
        private readonly Action _action;
        private readonly Timer _timer;
        /// <summary>
        /// Starts false, is set by Reset and is cleared when a tick posts the action. While it is
        /// false, ticks are ignored even while the timer runs.
        /// </summary>
        private bool _active;

        public DelayedDispatcher(IMainThread mainThread, Action action, TimeSpan delay)
        {
            _mainThread = mainThread;
            _delay = delay;
            _action = action;
            // System.Timers.Timer repeats by default. After Start and Reset, the action is posted
            // once, one delay interval after the latest Reset.
            _timer = new Timer(delay.TotalMilliseconds);
            _timer.Elapsed += (o, a) =>
            {
                if (_active)
                {
                    _active = false;
                    // BeginInvokeOnMainThread queues the action and returns without waiting for it
                    // to run.
                    _mainThread.BeginInvokeOnMainThread(_action);
                }
            };
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        public void Reset()
        {
            if (_timer.Enabled)
            {
                _timer.Stop();
                _timer.Start();
            }
            _active = true;
        }

        public void Dispose()
        {
            dispose(true);
            GC.SuppressFinalize(this);
        }

        private void dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
        }
    }
}
