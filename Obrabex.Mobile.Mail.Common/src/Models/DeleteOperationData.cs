/*
 * Adds the delete mode to the common mailbox operation data.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public class DeleteOperationData : MailboxOperationData
    {
        public ObrabexDeleteMode DeleteMode { get; set; }
    }
}
