/*
 * The folder tree of the flyout menu, shared by the main page and the message lists.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Mail.Common.Navigation;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels.Contracts
{
    public interface IFolderViewModel : INavigationDrawEvents, IInitializeAsync
    {
        ObservableCollection<NavigationMenuItem> MenuItems { get; }

        NavigationMenuItem Inbox { get; }

        MenuNavigationInfo InboxNavInfo { get; }

        NavigationMenuItem SelectedItem { get; set; }

        MenuNavigationInfo SelectedFolderNavInfo { get; }

        bool IsRefreshing { get; }

        ICommand RefreshCommand { get; }
    }
}
