/*
 * Records a pending cache change for one message; the id and action are fixed at construction,
 * while the read flag and time are set afterwards.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class CacheSync
    {
        public CacheSync(string messageId, CacheSyncAction action)
        {
            MessageId = messageId;
            Action = action;
        }

        public CacheSyncAction Action { get; }

        public bool IsRead { get; set; }

        public string MessageId { get; }

        public DateTime TimeUtc { get; set; }
    }
}
