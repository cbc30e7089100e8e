/*
 * Collects item and folder change notifications grouped by folder, creating a folder's group when
 * the first event for that folder arrives. Callers add events through either AddEvent overload,
 * then read the groups back or filter the item events down to new-mail arrivals.
 */
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Generic;
using System.Linq;

namespace Obrabex.Mobile.Ews.Exchange
{
    public class ChangeNotifications
    {
        /// <summary>
        /// Holds one group per folder id, and a group exists only after an event for that folder
        /// has been added, so HasEvents stays false until the first AddEvent.
        /// </summary>
        private Dictionary<FolderId, FolderChangeNotifications> _data =
            new Dictionary<FolderId, FolderChangeNotifications>();

        public void AddEvent(FolderId folderId, ItemChangeNotification syncEvent)
        {
            if (!_data.ContainsKey(folderId))
            {
                _data.Add(folderId, new FolderChangeNotifications(folderId));
            }

            _data[folderId].ItemEvents.Add(syncEvent);
        }

        public void AddEvent(FolderId folderId, FolderChangeNotification syncEvent)
        {
            if (!_data.ContainsKey(folderId))
            {
                _data.Add(folderId, new FolderChangeNotifications(folderId));
            }

            _data[folderId].FolderEvents.Add(syncEvent);
        }

        public IEnumerable<FolderChangeNotifications> FolderSyncEvents => _data.Values;

        public bool HasEvents => _data.Count > 0;

        public IEnumerable<ItemChangeNotification> NewMailEvents
        {
            get
            {
                foreach (var folder in FolderSyncEvents)
                {
                    // Evaluated lazily on each enumeration, so events added between two passes
                    // over NewMailEvents show up in the second pass.
                    foreach (var m in folder.ItemEvents.Where(x => x.EventType == EventType.NewMail))
                    {
                        yield return m;
                    }
                }
            }
        }
    }
}
