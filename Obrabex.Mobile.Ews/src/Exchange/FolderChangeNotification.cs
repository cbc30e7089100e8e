using System;
using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// A sub folder of a folder was added, changed, moved or removed on the server.
    /// </summary>
    public class FolderChangeNotification
    {
        public FolderChangeNotification(FolderEvent folderEvent)
        {
            EventType = folderEvent.EventType;
            FolderId = folderEvent.FolderId.UniqueId;
            TimeStampUtc = folderEvent.TimeStamp;
        }

        public EventType EventType { get; }

        public string FolderId { get; }

        public DateTime TimeStampUtc { get; }
    }
}
