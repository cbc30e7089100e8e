/*
 * Single settable string that holds change-log content.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class ChangeLog
    {
        public string Content { get; set; }
    }
}
