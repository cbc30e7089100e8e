/*
 * The ways a delete of mailbox items can be carried out.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public enum ObrabexDeleteMode
    {
        HardDelete,
        SoftDelete,
        MoveToDeletedItems
    }
}
