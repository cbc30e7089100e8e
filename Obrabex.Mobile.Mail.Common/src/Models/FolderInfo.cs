/*
 * Holds basic folder details: name, id, type, unread count and whether it has subfolders.
 */
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class FolderInfo : IFolderInfo
    {
        public string DisplayName { get; set; }

        public string Id { get; set; }

        public MailboxFolderType Type { get; set; }

        public int UnreadCount { get; set; }

        public bool HasSubFolders { get; set; }
    }
}
