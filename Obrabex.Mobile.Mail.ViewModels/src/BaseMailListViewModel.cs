/*
 * Base view models for mail list screens that only keep the logger they are given in a protected
 * Logging property, with the generic form forwarding the logger and adding nothing else.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class BaseMailListViewModel : ObrabexViewModelBase
    {
        public BaseMailListViewModel(ILogger logging)
        {
            Logging = logging;
        }

        protected ILogger Logging { get; }
    }

    public class BaseMailListViewModel<T> : BaseMailListViewModel
    {
        public BaseMailListViewModel(ILogger logging): base(logging)
        {
            
        }
    }
}
