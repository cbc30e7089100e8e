/*
 * Operation data that moves one item to a target folder; the parameterless constructor leaves both
 * ids null to be set later.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public class MoveOperationData : MailboxOperationData
    {
        public MoveOperationData() {}

        public MoveOperationData(string itemId, string targetFolderId)
        {
            ItemId = itemId;
            TargetFolderId = targetFolderId;
        }

        public string TargetFolderId { get; set; }
    }
}
