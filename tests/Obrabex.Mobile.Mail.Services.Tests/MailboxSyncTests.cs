using System;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Services.TestServices;
using Xunit;

namespace Obrabex.Mobile.Mail.Services.Tests
{
    public class MailboxSyncTests
    {
        [Fact]
        public async Task BackgroundSyncFetchesNewMailAndAsksForANotification()
        {
            var rig = new EwsRig();
            var sync = new BackgroundSyncService(rig, rig.Device, rig.Queue);
            // The mailbox is brought up to date first, so the first PerformSync has nothing new to
            // report.
            await rig.Mailbox.GetChanges(true);

            var nothingNew = await sync.PerformSync(true);
            EwsRig.Deliver("new mail");
            var result = await sync.PerformSync(true);

            // A sync that finds no new mail reports Failed, not Success.
            Assert.Equal(BackgroundSyncResultStatus.Failed, nothingNew.Status);
            Assert.Equal(BackgroundSyncResultStatus.Success, result.Status);
            Assert.Contains("got 1 new emails", result.Message);
            // Exactly one notification was asked for, with false passed for hasGatewayRequests.
            Assert.Equal(new[] { false }, rig.Device.NewMessageNotifications);
        }

        [Fact]
        public async Task OutboxSyncSendsWhatWaitsInTheOutbox()
        {
            var rig = new EwsRig();
            var subject = "sent " + Guid.NewGuid().ToString("N");
            var message = new MailMessage
            {
                Id = Guid.NewGuid().ToString(),
                Subject = subject,
                To = new[] { new MailRecipient("sam@h010.example", "Sam") },
                MessageBody = new Obrabex.Mobile.Common.Models.MessageBody("Hello", null)
            };
            // SendMessage leaves the message in the outbox; only the outbox sync below sends it.
            await rig.Mailbox.SendMessage(new SentMailMessage(message));

            await new OutboxSyncService(rig, new TestEncryptionServices(rig.Device)).Sync();

            Assert.Contains(subject, await rig.Subjects(WellKnownFolderName.SentItems));
            // Once sent, the message is gone from the outbox of the mailbox cache stored under the
            // empty key.
            Assert.Null(rig.Device.Cache.GetMailboxCache(string.Empty).GetOutbox().Get(message.Id));
        }
    }
}
