using System;
using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// A message of a folder was added, changed, moved or removed on the server.
    /// </summary>
    public class ItemChangeNotification
    {
        public ItemChangeNotification(ItemEvent itemEvent)
        {
            EventType = itemEvent.EventType;
            ItemId = itemEvent.ItemId.UniqueId;
            TimeStampUtc = itemEvent.TimeStamp;
        }

        public EventType EventType { get; }

        public string ItemId { get; }

        public DateTime TimeStampUtc { get; }
    }
}
