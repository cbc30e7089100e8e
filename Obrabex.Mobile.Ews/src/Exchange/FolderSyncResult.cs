using System.Collections.Generic;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// The changes of a folder since its last sync, and the sync state to start from next time.
    /// </summary>
    public class FolderSyncResult
    {
        public FolderSyncResult(IEnumerable<CacheSync> items, string syncState)
        {
            Items = items;
            SyncState = syncState;
        }

        public IEnumerable<CacheSync> Items { get; }

        public string SyncState { get; }
    }
}
