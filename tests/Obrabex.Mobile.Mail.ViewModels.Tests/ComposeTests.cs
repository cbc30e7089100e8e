/*
 * Runs ComposeViewModel over the app's test services, with a signed-in device, TestNavigation and
 * a per-test EventAggregator. OpenCompose builds the view model, calls Initialize and then
 * OnNavigatedTo, and waits until Classification is set; the tests treat that as the sign the page
 * is ready. Tests then send or attach, and observe the results through the mailbox's sent event,
 * the device's recorded alerts and the back navigations TestNavigation keeps.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials.Implementation;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>Composing and sending over the app's test mailbox and encryption services.</summary>
    public class ComposeTests
    {
        /// <summary>
        /// Alerts the view model shows are collected on this device, for tests to read.
        /// </summary>
        private readonly TestDevice _device = new TestDevice().SignedIn();
        private readonly TestNavigation _navigation = new TestNavigation();
        private readonly EventAggregator _events = new EventAggregator();

        private async Task<ComposeViewModel> OpenCompose(TestMailboxProvider mailboxes)
        {
            // Only the mailbox provider varies between tests; the other services are the shared
            // fields or fresh test doubles.
            var compose = new ComposeViewModel(new TestEncryptionServices(_device), _events, _navigation, new TestLogger(), new TestLocalizer(),
                _device, mailboxes, new TestAnalytics(), new MainThreadImplementation());
            // Initialize must run before OnNavigatedTo; Classification is filled in asynchronously
            // after both.
            compose.Initialize(ObrabexViewModelBase.CreateNavigationParams(new ComposeNavigationInfo()));
            compose.OnNavigatedTo(new NavigationParameters());
            await TestWait.Until(() => compose.Classification != null);
            return compose;
        }

        [Fact]
        public async Task A_message_with_a_recipient_is_sent_and_the_page_closes()
        {
            var mailboxes = new TestMailboxProvider(_events, _device);
            var sent = false;
            // Subscribed before sending so the event raised during Send is not missed.
            mailboxes.GetActiveMailbox().SentMessageAdded += (s, e) => sent = true;
            var compose = await OpenCompose(mailboxes);
            compose.To.Recipients.Add(new MailRecipient("alex.carter@sample.example", "Alex Carter"));
            compose.Subject = "Quarterly figures";
            compose.Body = "Attached below.";

            // Execute returns before sending finishes, so the test waits for the page to close.
            compose.Send.Execute(null);
            await TestWait.Until(() => _navigation.BackNavigations.Count == 1);

            Assert.True(sent);
            // The back navigation carries exactly one bool parameter, and it has to be true.
            Assert.True(_navigation.BackNavigations[0].Select(p => p.Value).OfType<bool>().Single());
        }

        [Fact]
        public async Task A_message_without_recipients_is_not_sent()
        {
            var compose = await OpenCompose(new TestMailboxProvider(_events, _device));
            compose.Subject = "Quarterly figures";

            compose.Send.Execute(null);

            // Without recipients the only effect is this alert: nothing is sending and the page
            // stays open.
            Assert.Equal(new[] { "Unable to send message" }, _device.Alerts);
            Assert.False(compose.IsSending);
            Assert.Empty(_navigation.BackNavigations);
        }

        [Fact]
        public async Task A_shared_file_is_attached_while_no_mailbox_is_set_up()
        {
            // A real file on disk stands in for a file shared into the app; it is deleted at the
            // end.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Quarterly figures");
            var compose = new ComposeViewModel(new TestEncryptionServices(_device), _events, _navigation, new TestLogger(), new TestLocalizer(),
                _device, new FixedMailboxProvider(null), new TestAnalytics(), new MainThreadImplementation());

            // The file path arrives as a startup hint inside the navigation info, not through a
            // later command.
            compose.Initialize(ObrabexViewModelBase.CreateNavigationParams(new ComposeNavigationInfo(new AttachFilesStartupHint(new[] { file }))));
            compose.OnNavigatedTo(new NavigationParameters());
            await TestWait.Until(() => compose.Classification != null);

            // Attachments appear only after loading; the attachment keeps the file name without
            // its directory.
            await TestWait.Until(() => compose.HasAttachments, 5);
            Assert.Equal(Path.GetFileName(file), compose.Attachments.Single().Filename);
            File.Delete(file);
        }
    }
}
