/*
 * Shows the requests held in the durable request store and lets the user delete them all. The list
 * loads when the page initializes and again on Refresh.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class DurableRequestsViewModel : ObrabexInitAsyncViewModel
    {
        private readonly IDurableRequestStore _durableRequestStore;

        public ObrabexObservableCollection<RequestItem> RequestItems { get; } = new ObrabexObservableCollection<RequestItem>();

        public DurableRequestsViewModel(IDurableRequestStore requestStore)
        {
            _durableRequestStore = requestStore;
            RefreshCommand = new DelegateCommand(async () => await RefreshRequests());
            ClearCommand = new DelegateCommand(async () => await ClearRequests());
        }

        public ICommand ClearCommand { get; }

        public ICommand RefreshCommand { get; }

        private async Task ClearRequests()
        {
            // Deletes only the requests currently listed, one at a time, so requests added to the
            // store since the last refresh stay there. If a delete throws, the remaining items are
            // not deleted and the list is not cleared.
            foreach (var item in RequestItems.ToList())
            {
                await _durableRequestStore.DeleteRequest(item.RequestId);
            }

            RequestItems.Clear();
        }

        private async Task RefreshRequests()
        {
            var requests = await _durableRequestStore.GetRequests();
            // Each stored request is converted to a display item, and the list contents are
            // replaced with them.
            RequestItems.ReplaceWith(requests.Select(r => r.ToDisplayItem()));
        }

        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            await RefreshRequests();
        }
    }
}
