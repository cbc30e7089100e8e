/*
 * A list that loads its next page on demand (when the list view scrolls to its end): LoadMoreAsync
 * asks OnCanLoadMore, then adds what OnLoadMore returns. LoadingMore reports the start and end of
 * each load; a failed load goes to OnError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class InfiniteScrollCollection<T> : ObrabexObservableCollection<T>
    {
        private bool _isLoadingMore;

        public event EventHandler<LoadingMoreEventArgs> LoadingMore;

        public Func<Task<IEnumerable<T>>> OnLoadMore { get; set; }

        public Func<bool> OnCanLoadMore { get; set; }

        public Action<Exception> OnError { get; set; }

        public bool IsLoadingMore
        {
            get => _isLoadingMore;
            private set
            {
                _isLoadingMore = value;
                LoadingMore?.Invoke(this, new LoadingMoreEventArgs(value));
            }
        }

        public bool CanLoadMore => !IsLoadingMore && OnLoadMore != null && (OnCanLoadMore?.Invoke() ?? true);

        public async Task LoadMoreAsync()
        {
            if (!CanLoadMore)
            {
                return;
            }

            IsLoadingMore = true;
            try
            {
                var items = await OnLoadMore();
                if (items != null)
                {
                    AddRange(items);
                }
            }
            catch (Exception e) when (OnError != null)
            {
                OnError(e);
            }
            finally
            {
                IsLoadingMore = false;
            }
        }
    }
}
