/*
 * Tests the mobile models. StorageKey has a "Type/Name" text form that parses back.
 * SentMailMessage must survive a Json.NET round trip, which needs a converter for its
 * interface-typed content. Its step properties must follow its state flags, and MailRecipient
 * equality depends on the address only.
 */
using System;
using System.Linq;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Xunit;

namespace Obrabex.Mobile.Common.Tests
{
    public class ModelTests
    {
        [Theory]
        [InlineData(StorageType.Data, "_sessioninfo", "Data/_sessioninfo")]
        [InlineData(StorageType.Logs, "", "Logs/")]
        [InlineData(StorageType.Upload, "abc/thumb.jpg", "Upload/abc/thumb.jpg")]
        public void StorageKeyTextFormParsesBack(StorageType type, string name, string text)
        {
            var key = new StorageKey(type, name);

            Assert.Equal(text, key.ToString());
            Assert.Equal(key, StorageKey.Parse(text));
            Assert.Equal(name, StorageKey.Parse(text).Name);
        }

        [Fact]
        public void StorageKeyParseRefusesTextWithoutType()
        {
            // Text without a type separator throws FormatException.
            Assert.Throws<FormatException>(() => StorageKey.Parse("no-separator"));
        }

        /// <summary>The outbox reads the content back as a <see cref="MailMessage"/>.</summary>
        class MailMessageCreator : CustomCreationConverter<IMailMessage>
        {
            /// <summary>
            /// Content is typed as IMailMessage, which Json.NET cannot construct, so this converter
            /// supplies a concrete MailMessage.
            /// </summary>
            public override IMailMessage Create(Type objectType) => new MailMessage();
        }

        [Fact]
        public void SentMailMessageSurvivesJsonRoundTrip()
        {
            var content = new MailMessage
            {
                Id = "m1",
                Subject = "Hello",
                TimeUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Sender = new MailRecipient("me@example.com", "Me"),
                To = new[] { new MailRecipient("you@example.com", "You") },
                MessageBody = new MessageBody("text", "<p>text</p>"),
                MessageType = MessageType.Package,
                Classification = new MessageClassification { Id = "c1", Sensitivity = 2 }
            };
            // Attempt at MaxAttempts makes HasError true. State Sent without Registered, together
            // with the registration info, makes NeedsRegistering true.
            var sent = new SentMailMessage(content, SendType.Reply)
            {
                SourceId = "s1",
                DraftMessageId = "d1",
                Recipients = content.GetAllRecipients().ToArray(),
                RegistrationInfo = new RegistrationInfo { Key = new byte[] { 1, 2 }, EncodedPackageInfo = new byte[] { 3 } },
                State = SentMailMessageState.Sent,
                Attempt = SentMailMessage.MaxAttempts
            };

            var json = JsonConvert.SerializeObject(sent);
            var read = JsonConvert.DeserializeObject<SentMailMessage>(json, new MailMessageCreator());

            Assert.Equal(SendType.Reply, read.SendType);
            Assert.Equal("s1", read.SourceId);
            Assert.Equal(SentMailMessageState.Sent, read.State);
            Assert.True(read.HasError);
            Assert.True(read.NeedsRegistering);
            Assert.Equal(new byte[] { 1, 2 }, read.RegistrationInfo.Key);
            Assert.Equal("You", read.Recipients.Single().DisplayName);
            Assert.Equal("m1", read.Content.Id);
            // The UTC time must come back unchanged.
            Assert.Equal(content.TimeUtc, read.Content.TimeUtc);
            Assert.Equal("Me", read.Content.Sender.DisplayName);
            Assert.Equal("you@example.com", read.Content.To.Single().Address);
            Assert.Equal("<p>text</p>", read.Content.MessageBody.Html);
            Assert.Equal(MessageType.Package, read.Content.MessageType);
            Assert.Equal(2, read.Content.Classification.Sensitivity);
        }

        /// <summary>
        /// None still needs sending. Sent, with or without Registered, is incomplete while
        /// DraftDelete is missing. Only all three flags together count as complete.
        /// </summary>
        [Theory]
        [InlineData(SentMailMessageState.None, true, false, false)]
        [InlineData(SentMailMessageState.Sent, false, true, false)]
        [InlineData(SentMailMessageState.Sent | SentMailMessageState.Registered, false, true, false)]
        [InlineData(SentMailMessageState.Sent | SentMailMessageState.Registered | SentMailMessageState.DraftDelete, false, false, true)]
        public void SentMailMessageStepsFollowItsState(SentMailMessageState state, bool needsSending, bool incomplete, bool complete)
        {
            // A draft id and registration info are set, so both the registering step and the
            // draft-delete step apply.
            var sent = new SentMailMessage(new MailMessage())
            {
                DraftMessageId = "d1",
                RegistrationInfo = new RegistrationInfo(),
                State = state
            };

            Assert.Equal(needsSending, sent.NeedsSending);
            Assert.Equal(incomplete, sent.IsIncomplete);
            Assert.Equal(complete, sent.IsSendComplete);
            // Attempt keeps its default here, so no row reports an error.
            Assert.False(sent.HasError);
        }

        [Fact]
        public void RecipientsAreEqualByAddressIgnoringCase()
        {
            // Equality compares the address without regard to case and ignores the display name.
            Assert.Equal(new MailRecipient("A@Example.com", "A"), new MailRecipient("a@example.com"));
            Assert.NotEqual(new MailRecipient("a@example.com"), new MailRecipient("b@example.com"));
        }
    }
}
