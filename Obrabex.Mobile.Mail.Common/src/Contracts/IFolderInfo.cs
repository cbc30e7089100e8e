/*
 * Describes a mail folder with a fixed display name, id and type, plus a settable unread count and
 * subfolder flag.
 */
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IFolderInfo
    {
        string DisplayName { get; }
        string Id { get; }
        MailboxFolderType Type { get; }
        int UnreadCount { get; set; }
        bool HasSubFolders { get; set; }
    }
}
