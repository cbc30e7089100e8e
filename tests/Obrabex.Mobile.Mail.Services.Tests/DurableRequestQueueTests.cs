using System;
using System.Linq;
using System.Threading.Tasks;
using EwsStore;
using Microsoft.Exchange.WebServices.Data;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Models;
using Xunit;

namespace Obrabex.Mobile.Mail.Services.Tests
{
    public class DurableRequestQueueTests
    {
        [Fact]
        public async Task QueuedMoveAndDeleteReachTheServerAndLeaveTheQueue()
        {
            var rig = new EwsRig();
            // The account is shared by every test of the run, so the folder gets a GUID in its
            // name to start out empty.
            var archive = MailStore.CreateFolder(EwsRig.Server, EwsRig.Address, "Inbox", "Archive " + Guid.NewGuid().ToString("N"));
            var toMove = EwsRig.Deliver("to move");
            var toDelete = EwsRig.Deliver("to delete");

            await rig.RequestStore.AddRequest(new MoveOperationData(toMove, archive), "Move");
            await rig.RequestStore.AddRequest(new DeleteOperationData { ItemId = toDelete, DeleteMode = ObrabexDeleteMode.MoveToDeletedItems }, "Delete");

            // ProcessQueue returns how many requests it worked through: one move and one delete
            // make 2.
            Assert.Equal(2, await rig.Queue.ProcessQueue());

            Assert.Equal(0, await rig.RequestStore.GetRequestCount());
            // The archive folder was created empty above, so the moved message must be the only
            // one in it.
            Assert.Equal(new[] { "to move" }, await rig.Subjects(archive));
            Assert.Contains("to delete", await rig.Subjects(WellKnownFolderName.DeletedItems));
            Assert.DoesNotContain("to delete", await rig.Subjects(WellKnownFolderName.Inbox));
            Assert.Contains("QueuedMoveOperationComplete", rig.Endpoint.Events.Select(e => e.Name));
            Assert.Contains("QueuedDeleteOperationComplete", rig.Endpoint.Events.Select(e => e.Name));
        }

        [Fact]
        public async Task AFailedRequestStaysQueuedAndIsRetriedWhenDue()
        {
            // A wrong password makes every server call of this rig fail, so the first pass cannot
            // delete anything.
            var rig = new EwsRig("wrong password");
            var toDelete = EwsRig.Deliver("delete on retry");
            await rig.RequestStore.AddRequest(new DeleteOperationData { ItemId = toDelete, DeleteMode = ObrabexDeleteMode.HardDelete }, "Delete");

            await rig.Queue.ProcessQueue();

            var failed = Assert.Single(await rig.RequestStore.GetRequests());
            Assert.True(failed.Callback.IsError);
            Assert.Equal(1, failed.RetryCount);
            // A second rig with the right password reads the inbox, because this rig's own calls
            // would fail.
            Assert.Contains("delete on retry", await new EwsRig().Subjects(WellKnownFolderName.Inbox));

            // The right credentials are restored before the retry, so the second pass can reach
            // the server.
            rig.Device.Credentials.SetCredentials(CredentialType.Exchange, new Credentials(EwsRig.Address, EwsRig.Password, EwsRig.Server));
            // The wait outlasts the short retry delay the rig's store is built with, so the failed
            // request is due again on the next pass.
            await Task.Delay(TimeSpan.FromSeconds(1.2));
            await rig.Queue.ProcessQueue();

            Assert.Equal(0, await rig.RequestStore.GetRequestCount());
            Assert.DoesNotContain("delete on retry", await rig.Subjects(WellKnownFolderName.Inbox));
        }

        [Fact]
        public async Task AMoveTheServerRefusesIsNotTakenAsDone()
        {
            var rig = new EwsRig();
            // The destination id is one the server does not know, so the move is refused.
            await rig.RequestStore.AddRequest(new MoveOperationData(EwsRig.Deliver("nowhere to go"), "no-such-folder"), "Move");

            await rig.Queue.ProcessQueue();

            var failed = Assert.Single(await rig.RequestStore.GetRequests());
            Assert.True(failed.Callback.IsError);
            // After the refused move the message is still in the inbox, and the request stays
            // queued as an error.
            Assert.Contains("nowhere to go", await rig.Subjects(WellKnownFolderName.Inbox));
        }
    }
}
