/*
 * How the compose page was opened.
 */
namespace Obrabex.Mobile.Common.Models
{
    public enum ComposeType
    {
        New,
        Reply,
        ReplyAll,
        Forward,
        Draft
    }
}
