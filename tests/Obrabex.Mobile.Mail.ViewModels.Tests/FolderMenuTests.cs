/*
 * Exercises FolderViewModel over TestMailboxProvider. InitializeAsync loads the menu and selects
 * the Inbox, publishing FolderSelectedEvent along the way. Choosing Sent Packages instead
 * publishes its own event. Sub-folders load through the tree's load and expand commands. Unread
 * counts change in response to MailItemEvent and FolderChangeEvent, whose UI-thread subscribers
 * only run once the main loop is pumped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Events;
using Syncfusion.TreeView.Engine;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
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
            // Subscribing before InitializeAsync catches the selection that loading itself
            // publishes.
            MenuNavigationInfo opened = null;
            var sentPackagesOpened = false;
            _events.GetEvent<FolderSelectedEvent>().Subscribe(info => opened = info);
            _events.GetEvent<SentPackagesFolderSelectedEvent>().Subscribe(() => sentPackagesOpened = true);
            var folders = new FolderViewModel(new TestMailboxProvider(_events, _device), _events, new TestLogger());

            await folders.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(new MailboxNavigationInfo(null)));

            // Loading alone opened the Inbox; nothing in the test selected it.
            Assert.Equal(MailboxFolderType.Inbox, opened.MenuItem.Type);
            Assert.Same(folders.Inbox, folders.SelectedItem);
            Assert.True(folders.Inbox.Selected);

            var sentPackages = folders.MenuItems.Single(m => m.Type == MailboxFolderType.SentPackages);
            // Setting SelectedItem is enough to publish the Sent Packages event, clear the Inbox's
            // Selected flag and update SelectedFolderNavInfo.
            folders.SelectedItem = sentPackages;

            Assert.True(sentPackagesOpened);
            Assert.False(folders.Inbox.Selected);
            Assert.Same(sentPackages, folders.SelectedFolderNavInfo.MenuItem);
        }

        [Fact]
        public async Task ExpandingAFolderNodeLoadsItsSubFolders()
        {
            var folders = new FolderViewModel(new TestMailboxProvider(_events, _device), _events, new TestLogger());
            await folders.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(new MailboxNavigationInfo(null)));
            var parent = folders.MenuItems.Single(m => m.DisplayName == "My Folders");
            // The flag is set before building the node; the test expects it to make the node
            // loadable.
            parent.Folder.HasSubFolders = true;
            // Wraps the menu item the way the tree view does, as the node's Content.
            var node = new TreeViewNode { Content = parent };

            Assert.True(folders.LoadNodeCommand.CanExecute(node));
            // Load and then expand, in the order the tree view raises them.
            folders.LoadNodeCommand.Execute(node);
            folders.NodeExpandedCommand.Execute(node);

            // Sub-folders arrive asynchronously; the test mailbox gives this folder three.
            await TestWait.Until(() => parent.SubMenuItems.Count == 3);
            Assert.Equal(new[] { "Test 1", "Test 2", "Test 3" }, parent.SubMenuItems.Select(m => m.DisplayName));
            Assert.True(parent.Folder.IsExpanded);
        }

        [Fact]
        public async Task UnreadCountsFollowReadsAndFolderChanges()
        {
            Forms.Init(null, null);
            var folders = new FolderViewModel(new TestMailboxProvider(_events, _device), _events, new TestLogger());
            await folders.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(new MailboxNavigationInfo(null)));
            var changed = new List<string>();
            // Records each property name the Inbox item raises, in order.
            folders.Inbox.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // The count is changed on the folder itself; the events that follow make the menu item
            // report it.
            folders.Inbox.Folder.UnreadCount = 4;
            _events.GetEvent<MailItemEvent>().Publish(new MailItemEventPayload("m1", MailItemEventType.Read));
            _events.GetEvent<FolderChangeEvent>().Publish(new FolderChangeEventPayload(folders.Inbox.Id));
            // Without pumping the loop, no DisplayCount change would be raised, because the
            // subscribers were only posted to the main thread.
            RunMainLoop();

            // One notification is expected for the read event and one for the folder change, and
            // DisplayCount ends at the folder's 4.
            Assert.Equal(new[] { nameof(NavigationMenuItem.DisplayCount), nameof(NavigationMenuItem.DisplayCount) }, changed);
            Assert.Equal(4, folders.Inbox.DisplayCount);
        }

        // Runs what was posted to the main thread (UIThread subscribers) on a thread of its own, which the loop takes as its main thread.
        private static void RunMainLoop()
        {
            // Join blocks until the loop is idle, so the assertions see everything it ran.
            var loop = new Thread(() => MainLoop.RunUntilIdle());
            loop.Start();
            loop.Join();
        }
    }
}
