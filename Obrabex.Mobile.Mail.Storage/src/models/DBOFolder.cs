/*
 * Describes a mail folder with its name, unread count and int Type. SubFolders nests further
 * folders, while HasSubFolders and IsExpanded are stored as separate flags.
 */
namespace Obrabex.Mobile.Mail.Storage.models
{
	using System.Collections.Generic;

	internal class DBOFolder
	{
		public string Id { get; set; }

		public string DisplayName { get; set; }

		public int UnreadCount { get; set; }

		public int Type { get; set; }

		public bool IsTopLevel { get; set; }

		public bool IsInitialized { get; set; }

		public IList<DBOFolder> SubFolders { get; set; }

		public bool HasSubFolders { get; set; }

		public bool IsExpanded { get; set; }
	}
}
