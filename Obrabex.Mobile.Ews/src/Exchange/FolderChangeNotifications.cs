using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// The server events of one folder: its messages and its sub folders.
    /// </summary>
    public class FolderChangeNotifications
    {
        public FolderChangeNotifications(FolderId folderId)
        {
            FolderId = folderId;
        }

        public FolderId FolderId { get; }

        public List<ItemChangeNotification> ItemEvents { get; } = new List<ItemChangeNotification>();

        public List<FolderChangeNotification> FolderEvents { get; } = new List<FolderChangeNotification>();
    }
}
