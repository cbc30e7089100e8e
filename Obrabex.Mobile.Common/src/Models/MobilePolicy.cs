/*
 * The mobile settings a user's policy grants: the application mode, the mailbox mode and whether
 * a password may be saved on the device.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class MobilePolicy
    {
        public ApplicationMode EsiAppMode { get; set; }
        public Contracts.MailboxMode MailboxMode { get; set; }
        public bool AllowPasswordSave { get; set; }
    }
}
