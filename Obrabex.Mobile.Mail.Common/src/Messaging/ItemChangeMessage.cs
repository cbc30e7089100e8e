/*
 * Describes one change to one message of a folder, stamped with a UTC time. Create maps a cache
 * sync record: Add becomes Created, Remove becomes Deleted, and every other action, Read and Reset
 * included, becomes Modified.
 */
using System;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    public class ItemChangeMessage
    {
        public ItemChangeMessage(string itemId, FolderChangeEventType type, DateTime timeUtc)
        {
            ItemId = itemId;
            Type = type;
            TimeUtc = timeUtc;
        }

        public string ItemId { get; }

        public FolderChangeEventType Type { get; }

        public DateTime TimeUtc { get; }

        public static ItemChangeMessage Create(CacheSync sync)
        {
            var type = sync.Action == CacheSyncAction.Add ? FolderChangeEventType.Created
                : sync.Action == CacheSyncAction.Remove ? FolderChangeEventType.Deleted
                : FolderChangeEventType.Modified;
            return new ItemChangeMessage(sync.MessageId, type, sync.TimeUtc);
        }
    }
}
