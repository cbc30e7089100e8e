/*
 * Runs MessagesViewModel over a TestMailbox. OpenFolder creates the mailbox (or takes a subclass)
 * and picks the first root folder of the requested type. It opens that folder through
 * InitializeAsync with a MenuNavigationInfo, then OnNavigatedTo, and waits until every message is
 * listed and the page state is back to Default. Each test acts on the list and then checks the
 * mailbox folder itself. The move test chains a MoveMessageViewModel through the parameters
 * TestNavigation recorded, then feeds the recorded back navigation into the list.
 */
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials.Implementation;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>The message list over the app's test mailbox: load a folder, mark, delete and move messages.</summary>
    public class MessageListTests
    {
        private readonly TestDevice _device = new TestDevice();
        private readonly TestNavigation _navigation = new TestNavigation();
        private readonly EventAggregator _events = new EventAggregator();
        /// <summary>
        /// Set by OpenFolder; the move test reads it later to find Trash in the same mailbox.
        /// </summary>
        private TestMailbox _mailbox;

        /// <summary>
        /// Without a mailbox argument, a fresh TestMailbox is used; a subclass can be passed to
        /// change its behaviour.
        /// </summary>
        private async Task<(MessagesViewModel List, IMailboxFolder Folder)> OpenFolder(MailboxFolderType type, TestMailbox mailbox = null)
        {
            _mailbox = mailbox ?? new TestMailbox(_events, _device);
            // First throws if the mailbox has no root folder of that type.
            var folder = (await _mailbox.GetRootFolders(false)).First(f => f.Type == type);
            var list = new MessagesViewModel(new TestLogger(), _events, _navigation, new TestLocalizer(), _device, new TestLifetime(),
                new TestEsiTokenService(_device), new TestAnalytics(), new MainThreadImplementation(),
                new MailChangeLogProvider(_device, new ResourceLoader()));

            await list.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(
                new MenuNavigationInfo(_mailbox, new NavigationMenuItem(folder, folder.Id))));
            list.OnNavigatedTo(new NavigationParameters());
            // Ready means the list holds as many items as the folder's TotalCount and is no longer
            // in a loading state.
            await TestWait.Until(() => list.Items.Count == folder.TotalCount && list.MessagePageState == MessagePageState.Default);
            return (list, folder);
        }

        [Fact]
        public async Task Opening_a_folder_lists_its_messages()
        {
            var (list, folder) = await OpenFolder(MailboxFolderType.Inbox);

            // Reads up to 100 messages from offset 0; the list must show the same ids in the same
            // order.
            var messages = (await folder.GetMessages(0, 100)).Messages;
            Assert.Equal(messages.Select(m => m.Id), list.Items.Select(i => i.Id));
            Assert.True(list.HasItems);
        }

        [Fact]
        public async Task Marking_an_unread_message_marks_it_read_in_the_mailbox()
        {
            var (list, folder) = await OpenFolder(MailboxFolderType.Inbox);
            // Picks the first unread item, so marking has something to change.
            var item = list.Items.First(i => !i.IsRead);

            // MarkItem gets the item's current read state, false here. The mailbox copy must then
            // be read.
            await list.MarkItem(item.Id, item.IsRead);

            Assert.True((await folder.GetMessageContent(item.Id)).Read);
        }

        [Fact]
        public async Task Deleting_a_message_removes_it_from_the_list_and_the_folder()
        {
            var (list, folder) = await OpenFolder(MailboxFolderType.Inbox);
            var id = list.Items[0].Id;

            // Removal has to reach both the list and the folder.
            await list.RemoveItem(id);

            Assert.DoesNotContain(list.Items, i => i.Id == id);
            Assert.False(folder.ContainsMessage(id));
        }

        [Fact]
        public async Task Moving_a_message_through_the_move_page_moves_it_to_the_chosen_folder()
        {
            var (list, folder) = await OpenFolder(MailboxFolderType.Inbox);
            var id = list.Items[0].Id;

            // MoveItem only navigates; the recorded navigation gives the page name and the
            // parameters handed over.
            await list.MoveItem(id);
            var (page, parameters) = _navigation.Navigations.Last();
            Assert.Equal("MoveMessagePage", page);

            // The move page is built by hand and given those same parameters, standing in for
            // Prism.
            var move = new MoveMessageViewModel(_navigation, _device, new TestLocalizer());
            move.Initialize(parameters);
            // Folders load asynchronously, so the test waits until Trash is offered.
            await TestWait.Until(() => move.MenuItems.Any(m => m.Type == MailboxFolderType.Trash));
            move.SelectedItem = move.MenuItems.First(m => m.Type == MailboxFolderType.Trash);
            // Confirming the choice ends in a back navigation that carries the chosen folder.
            move.GetFolderCommand.Execute(null);
            await TestWait.Until(() => _navigation.BackNavigations.Count == 1);

            // AsBack turns the recorded back parameters into what the list receives on return. The
            // move itself happens then, which is why the test waits for Trash afterwards.
            list.OnNavigatedTo(TestNavigation.AsBack(_navigation.BackNavigations[0]));

            var trash = (await _mailbox.GetRootFolders(false)).First(f => f.Type == MailboxFolderType.Trash);
            await TestWait.Until(() => trash.ContainsMessage(id));
            Assert.False(folder.ContainsMessage(id));
            Assert.DoesNotContain(list.Items, i => i.Id == id);
        }

        [Fact]
        public async Task A_search_the_mailbox_cannot_answer_says_so_and_leaves_the_list_usable()
        {
            // Uses a mailbox whose search fails with a ConnectionException.
            var (list, _) = await OpenFolder(MailboxFolderType.Inbox, new UnreachableSearchMailbox(_events, _device));
            list.SearchTerm = "figures";

            list.Search.Execute(null);
            // The alert comes after the search fails asynchronously.
            await TestWait.Until(() => _device.Alerts.Any(), 5);

            // The failure shows one "Load failed" alert and returns the page state to Default, so
            // the list stays usable.
            Assert.Equal(new[] { "Load failed" }, _device.Alerts);
            Assert.Equal(MessagePageState.Default, list.MessagePageState);
        }

        /// <summary>A mailbox whose server does not answer searches.</summary>
        private class UnreachableSearchMailbox : TestMailbox, IMailbox
        {
            public UnreachableSearchMailbox(EventAggregator events, TestDevice device) : base(events, device)
            {
            }

            /// <summary>
            /// `new` hides the base method. Because the class lists IMailbox again, calls through
            /// the interface reach this version, which returns a faulted task.
            /// </summary>
            public new Task<MailboxSearchResult> SearchMessages(string searchTerm, IMailboxFolder folder, int offset, int count, bool previousSearchOffline)
                => Task.FromException<MailboxSearchResult>(new ConnectionException("The server did not answer."));
        }
    }
}
