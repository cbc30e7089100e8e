/*
 * Tests that open a mail message through EmailContentViewModel, built over the app's test
 * services. One test opens an encrypted, unread inbox message, then replies to all and deletes it.
 * The other two open a package from a startup hint: one succeeds and one fails. TestNavigation
 * records every forward and back navigation, so the assertions read the page names and typed
 * parameters the view model sent. The nested doubles each replace one member of a test service by
 * re-listing its interface, so calls made through that interface reach the replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Hints;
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
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets a fresh
        /// signed-in device, navigation recorder and event aggregator.
        /// </summary>
        private readonly TestDevice _device = new TestDevice().SignedIn();
        private readonly TestNavigation _navigation = new TestNavigation();
        private readonly EventAggregator _events = new EventAggregator();

        [Fact]
        public async Task A_secure_message_opens_decrypted_is_marked_read_and_can_be_answered_or_deleted()
        {
            var mailboxes = new TestMailboxProvider(_events, _device);
            var inbox = (await mailboxes.GetActiveMailbox().GetRootFolders(false)).First(f => f.Type == MailboxFolderType.Inbox);
            // The message must be unread, so that Read turning true later proves the view model
            // marked it.
            var message = (await inbox.GetMessages(0, 10)).Messages.First(m => m.IsEncrypted() && !m.Read);
            var content = new EmailContentViewModel(_navigation, _device, new TestLogger(), new TestLocalizer(),
                new TestEncryptionServices(_device), mailboxes, new BrowserImplementation());

            // MarkAsRead is set on the navigation info; without it, the Read assertion below has
            // nothing asking for the marking.
            await content.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(
                new EmailContentNavigationInfo(inbox, message.Id, false) { MarkAsRead = true }));

            Assert.False(content.IsLoading);
            Assert.Equal(message.Subject, content.Subject);
            // The assertion is on the same object the mailbox returned, so the view model marks
            // that instance rather than a copy.
            Assert.True(message.Read);

            // Single() is read right after Execute with no wait, so the command must reach
            // NavigateAsync before Execute returns.
            content.ReplyAllCommand.Execute(null);
            var compose = _navigation.Navigations.Single();
            Assert.Equal("ComposePage", compose.Name);
            var reply = compose.Parameters.Select(p => p.Value).OfType<ReplyComposeNavigationInfo>().Single();
            Assert.Equal(ComposeType.ReplyAll, reply.Type);
            // Assert.Same requires GetSource to hand back the view model's own Message, the
            // decrypted one that is shown.
            Assert.Same(content.Message, await reply.GetSource());

            content.DeleteMessageCommand.Execute(null);
            // Deleting leaves the page through one back navigation, and that navigation carries a
            // MessagesNavigationResult naming the message id.
            var result = _navigation.BackNavigations.Single().Select(p => p.Value).OfType<MessagesNavigationResult>().Single();
            Assert.Equal(MessagesNavigationResultType.DeleteMessage, result.ResultType);
            Assert.Equal(message.Id, result.DeleteMessageResult.Id);
        }

        [Fact]
        public async Task A_package_from_another_app_is_kept_by_the_reader_mailbox_once_opened()
        {
            // The message the package opens into; the reader mailbox must later receive this very
            // instance.
            var opened = new MailMessage { Id = "media-1", Subject = "Figures" };
            var reader = new RecordingReaderMailbox();
            var content = new EmailContentViewModel(_navigation, _device, new TestLogger(), new TestLocalizer(),
                new PackageEncryption(_device, () => opened), new FixedMailboxProvider(reader), new BrowserImplementation());

            await content.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(
                new EncryptedEmailContentNavigationInfo(new OpenContainerStartupHint("/tmp/a.switch"))));

            Assert.Equal("Figures", content.Subject);
            // Single() also proves the message is marked read exactly once.
            Assert.Same(opened, reader.MarkedRead.Single());
        }

        [Fact]
        public async Task A_package_from_another_app_that_cannot_be_opened_shows_why()
        {
            var content = new EmailContentViewModel(_navigation, _device, new TestLogger(), new TestLocalizer(),
                new PackageEncryption(_device, () => throw new AccessPackageException(null, false, "Failed to access secure message.",
                    new DownloadMessageException("Failed to download package from reader. StatusCode: NotFound"))),
                new FixedMailboxProvider(new RecordingReaderMailbox()), new BrowserImplementation());

            await content.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(
                new EncryptedEmailContentNavigationInfo(new OpenContainerStartupHint("https://localhost/gone.switch"))));

            var denied = _navigation.Navigations.Single();
            Assert.Equal("AccessDeniedPage", denied.Name);
            // The page gets the outer exception's message, not the inner download message.
            Assert.Equal("Failed to access secure message.", denied.Parameters.Select(p => p.Value).OfType<AccessDeniedNavigationInfo>().Single().AdditionalInfo);
        }

        /// <summary>The app's test encryption service, opening a package into the message the test gives (or failing as it says).</summary>
        private class PackageEncryption : TestEncryptionServices, IMailEncryptionService
        {
            /// <summary>
            /// Invoked on every decrypt; it either returns the message for the test or throws.
            /// </summary>
            private readonly Func<IMailMessage> _open;

            public PackageEncryption(IDeviceServices device, Func<IMailMessage> open) : base(device) => _open = open;

            /// <summary>
            /// The source message and policy notes are ignored. Because `new` hides the base member
            /// and the class re-lists IMailEncryptionService, calls through the interface land
            /// here.
            /// </summary>
            public new Task<IMailMessage> DecryptMessage(IMailMessage sourceMessage, string[] acceptedPolicyNotes = null) => Task.FromResult(_open());
        }

        /// <summary>The reader mode's mailbox; the messages marked read are those its Recent folder keeps.</summary>
        private class RecordingReaderMailbox : TestReaderMailbox, IMailbox
        {
            /// <summary>
            /// Records, in call order, each message passed to MarkAsRead through IMailbox.
            /// </summary>
            public List<IMailMessage> MarkedRead { get; } = new List<IMailMessage>();

            public new Task MarkAsRead(IMailMessage message)
            {
                MarkedRead.Add(message);
                return Task.CompletedTask;
            }
        }
    }
}
