/*
 * The answer that the access request page hands back to the access request list; None when the
 * user left it without answering.
 */
namespace Obrabex.Mobile.Mail.ViewModels
{
    public enum AccessRequestResponse
    {
        None,
        Approve,
        Deny
    }
}
