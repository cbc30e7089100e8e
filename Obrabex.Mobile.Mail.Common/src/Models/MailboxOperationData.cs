/*
 * Base data for a mailbox operation on one item, named by its id.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public class MailboxOperationData
    {
        public string ItemId { get; set; }
    }
}
