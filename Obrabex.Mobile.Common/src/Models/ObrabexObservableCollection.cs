/*
 * Observable list that applies batches of changes with the per-change collection notifications
 * held back, then raises one Add, Remove or Reset. A counter shared with the nested disposable
 * marks suppression, so scopes can nest and only the outermost code raises events. Notifications
 * reach handlers through two invoker delegates, which use the main thread by default and run
 * inline when no device platform is detected.
 */
using Xamarin.Essentials;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Common.Models
{ 
    public class ObrabexObservableCollection<T> : ObservableCollection<T>
    {
        private int _suppressEvents = 0;

        public ObrabexObservableCollection() {
            // Field initializers have already set the MainThread invokers; on an unknown platform,
            // such as outside an app, they are replaced with inline calls. The items constructor
            // applies the same check.
            if(DeviceInfo.Platform == DevicePlatform.Unknown)
            {
                _asyncInvoker = DummyDispatcher.ExecuteOnMainThreadAsync;
                _syncInvoker = DummyDispatcher.ExecuteOnMainThread;
            }
        }

        public ObrabexObservableCollection(IEnumerable<T> items) : base(items) {
            if(DeviceInfo.Platform == DevicePlatform.Unknown)
            {
                _asyncInvoker = DummyDispatcher.ExecuteOnMainThreadAsync;
                _syncInvoker = DummyDispatcher.ExecuteOnMainThread;
            }
        }

        public virtual bool EventsAreSuppressed => _suppressEvents > 0;

        protected virtual SuppressEventsDisposable SuppressEvents()
        {
            return new SuppressEventsDisposable(this);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (EventsAreSuppressed)
                return;

            _syncInvoker(() => base.OnCollectionChanged(e));
        }

        public virtual void AddRange(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            var startIdx = Items.Count;

            // The items are copied once so that the same list is both added and reported; adding
            // two items to a three-item list reports two items at index 3.
            var itemsList = items.ToList();
            using (SuppressEvents())
            {
                foreach (var i in itemsList)
                    Add(i);
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, itemsList, startIdx));
        }

        public virtual void ReplaceWith(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            using (SuppressEvents())
            {
                // AddRange's own Add event is dropped because this outer scope still holds the
                // counter above zero, which leaves a single Reset.
                Clear();
                
                AddRange(items);
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public virtual void ReplaceRange(IEnumerable<T> items, int firstIndex, int oldSize)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            using (SuppressEvents())
            {
                var lastIndex = firstIndex + oldSize - 1;

                // Old slots are removed from the end until the new items fit. For example,
                // firstIndex 2, oldSize 4 and two items removes indexes 5 and 4, then overwrites 2
                // and 3, and any extra items are inserted after. Items is counted on each test and
                // enumerated again, so it must yield the same sequence each time.
                while (firstIndex + items.Count() <= lastIndex)
                    RemoveAt(lastIndex--);

                foreach (var i in items)
                {
                    if (firstIndex <= lastIndex)
                        SetItem(firstIndex++, i);
                    else
                        Insert(firstIndex++, i);
                }
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public virtual void SwitchTo(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            var index = 0;
            var count = Count;

            // Nothing is suppressed here: each changed slot, append and trailing removal raises
            // its own event, and slots equal under Equals are left alone, so [A,B,C] to [A,X] sets
            // index 1 and then removes index 2.
            foreach (var item in items)
            {
                if (index >= count)
                    Add(item);
                else if (!Equals(this[index], item))
                    this[index] = item;

                index++;
            }

            while (count > index)
                RemoveAt(--count);
        }

        public virtual void RemoveItems(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            using (SuppressEvents())
            {
                // Items that are not found are skipped by Remove, and each entry in items removes
                // only the first match.
                foreach (var i in items)
                    Remove(i);
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public virtual void RemoveRange(int start, int count)
        {
            if (start < 0)
                throw new ArgumentOutOfRangeException(nameof(start));

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count));

            var end = start + count - 1;

            if (end < start - 1 || end >= Count)
                throw new ArgumentOutOfRangeException(nameof(count));

            var itemsList = new List<T>(count);
            for (var i = start; i <= end; i++)
                itemsList.Add(this[i]);

            using (SuppressEvents())
            {
                // Removing from the highest index keeps the lower indices stable; start 1 with
                // count 3 removes 3, 2 and 1 and reports them in one Remove event at index 1.
                for (var i = end; i >= start; i--)
                    RemoveAt(i);
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, itemsList, start));
        }

        protected override async void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // PropertyChanged for Count and the indexer is never suppressed, so batches still
            // raise it for each item, each one passed to the async invoker.
            await _asyncInvoker(() => base.OnPropertyChanged(e));
        }

        protected struct SuppressEventsDisposable : IDisposable
        {
            private readonly ObrabexObservableCollection<T> _collection;

            public SuppressEventsDisposable(ObrabexObservableCollection<T> collection)
            {
                _collection = collection;
                // Using this struct in a using block ties the decrement to Dispose, so the counter
                // drops even when the batch throws.
                collection._suppressEvents++;
            }

            public void Dispose()
            {
                _collection._suppressEvents--;
            }
        }

        private readonly Action<Action> _syncInvoker = MainThread.BeginInvokeOnMainThread;
        private readonly Func<Action, Task> _asyncInvoker = MainThread.InvokeOnMainThreadAsync;

        private static class DummyDispatcher
        {
            public static void ExecuteOnMainThread(Action action)
            {
                action?.Invoke();
            }

            public static Task ExecuteOnMainThreadAsync(Action action)
            {
                action?.Invoke();
                return Task.CompletedTask;
            }
        }

    }
}
