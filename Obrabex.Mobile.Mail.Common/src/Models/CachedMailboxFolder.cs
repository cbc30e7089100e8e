/*
 * Describes a mailbox folder held in the cache, including its nested subfolders and whether it is
 * shown expanded in a folder tree.
 */
using System;
using System.Collections.Generic;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class CachedMailboxFolder : IFolderInfo
    {
        /// <summary>
        /// Id and Type are set only through the constructor.
        /// </summary>
        public string Id { get; }

        public string DisplayName { get; set; }

        public MailboxFolderType Type { get; }

        public int UnreadCount { get; set; }

        public int TotalMessages { get; set; }

        /// <summary>
        /// Each subfolder is itself a CachedMailboxFolder, so the tree nests to any depth.
        /// </summary>
        public IEnumerable<CachedMailboxFolder> SubFolders { get; set; }

        public bool HasSubFolders { get; set; }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// HasSubFolders comes from its own argument and is not derived from subfolders, so the
        /// flag can be true while the list is empty or null. TotalMessages is not set here and
        /// stays 0 until assigned.
        /// </summary>
        public CachedMailboxFolder(string id, string displayName, IEnumerable<CachedMailboxFolder> subfolders, int unreadCount, MailboxFolderType type, bool folderHasSubFolders, bool isExpanded)
        {
            Id = id;
            DisplayName = displayName;
            Type = type;
            UnreadCount = unreadCount;
            SubFolders = subfolders;
            HasSubFolders = folderHasSubFolders;
            IsExpanded = isExpanded;
        }
    }
}
