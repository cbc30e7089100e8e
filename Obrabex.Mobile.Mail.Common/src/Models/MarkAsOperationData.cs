/*
 * Operation data for one item that sets it read or unread.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public class MarkAsOperationData : MailboxOperationData
    {
        public bool MarkAsRead { get; set; }
    }
}
