/*
 * Event data telling listeners whether loading more items has started or stopped.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class LoadingMoreEventArgs : EventArgs
    {
        public LoadingMoreEventArgs(bool isLoadingMore)
        {
            IsLoadingMore = isLoadingMore;
        }

        public bool IsLoadingMore { get; }
    }
}
