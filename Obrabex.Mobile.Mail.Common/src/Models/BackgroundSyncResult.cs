/*
 * Carries the status and a message from one background sync run.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public class BackgroundSyncResult
    {
        public string Message { get; set; }

        public BackgroundSyncResultStatus Status { get; set; }
    }
}
