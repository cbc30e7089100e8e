using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Events;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>The folder flyout over the app's test mailbox.</summary>
    public class FolderMenuTests
    {
        private readonly TestDevice _device = new TestDevice();
        private readonly EventAggregator _events = new EventAggregator();

        [Fact]
        public async Task Loading_the_folders_opens_the_inbox_and_sent_packages_open_their_own_list()
        {
            MenuNavigationInfo opened = null;
            var sentPackagesOpened = false;
            _events.GetEvent<FolderSelectedEvent>().Subscribe(info => opened = info);
            _events.GetEvent<SentPackagesFolderSelectedEvent>().Subscribe(() => sentPackagesOpened = true);
            var folders = new FolderViewModel(new TestMailboxProvider(_events, _device), _events, new TestLogger());

            await folders.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(new MailboxNavigationInfo(null)));

            Assert.Equal(MailboxFolderType.Inbox, opened.MenuItem.Type);
            Assert.Same(folders.Inbox, folders.SelectedItem);
            Assert.True(folders.Inbox.Selected);

            var sentPackages = folders.MenuItems.Single(m => m.Type == MailboxFolderType.SentPackages);
            folders.SelectedItem = sentPackages;

            Assert.True(sentPackagesOpened);
            Assert.False(folders.Inbox.Selected);
            Assert.Same(sentPackages, folders.SelectedFolderNavInfo.MenuItem);
        }
    }
}
