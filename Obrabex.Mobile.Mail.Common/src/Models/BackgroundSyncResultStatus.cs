/*
 * Result of a background sync: success, failure, or internal failure.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public enum BackgroundSyncResultStatus
    {
        Success,
        Failed,
        InternalFail
    }
}
