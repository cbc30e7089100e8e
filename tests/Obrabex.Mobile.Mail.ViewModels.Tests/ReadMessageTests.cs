using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Events;
using Xamarin.Essentials.Implementation;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>Reading a message of the app's test mailbox.</summary>
    public class ReadMessageTests
    {
        private readonly TestDevice _device = new TestDevice().SignedIn();
        private readonly TestNavigation _navigation = new TestNavigation();
        private readonly EventAggregator _events = new EventAggregator();

        [Fact]
        public async Task A_secure_message_opens_decrypted_is_marked_read_and_can_be_answered_or_deleted()
        {
            var mailboxes = new TestMailboxProvider(_events, _device);
            var inbox = (await mailboxes.GetActiveMailbox().GetRootFolders(false)).First(f => f.Type == MailboxFolderType.Inbox);
            var message = (await inbox.GetMessages(0, 10)).Messages.First(m => m.IsEncrypted() && !m.Read);
            var content = new EmailContentViewModel(_navigation, _device, new TestLogger(), new TestLocalizer(),
                new TestEncryptionServices(_device), mailboxes, new BrowserImplementation());

            await content.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(
                new EmailContentNavigationInfo(inbox, message.Id, false) { MarkAsRead = true }));

            Assert.False(content.IsLoading);
            Assert.Equal(message.Subject, content.Subject);
            Assert.True(message.Read);

            content.ReplyAllCommand.Execute(null);
            var compose = _navigation.Navigations.Single();
            Assert.Equal("ComposePage", compose.Name);
            var reply = compose.Parameters.Select(p => p.Value).OfType<ReplyComposeNavigationInfo>().Single();
            Assert.Equal(ComposeType.ReplyAll, reply.Type);
            Assert.Same(content.Message, await reply.GetSource());

            content.DeleteMessageCommand.Execute(null);
            var result = _navigation.BackNavigations.Single().Select(p => p.Value).OfType<MessagesNavigationResult>().Single();
            Assert.Equal(MessagesNavigationResultType.DeleteMessage, result.ResultType);
            Assert.Equal(message.Id, result.DeleteMessageResult.Id);
        }
    }
}
