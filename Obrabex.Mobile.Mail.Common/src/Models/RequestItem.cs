/*
 * A queued request with its retry bookkeeping: when it was made, when it was last tried, how often
 * it was retried, and a tag.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class RequestItem
    {
        public bool Active { get; set; }

        public DateTime? LastAttempted { get; set; }

        public DateTime RequestedOn { get; set; }

        public Guid RequestId { get; set; }

        public int RetryCount { get; set; }

        public string Tag { get; set; }
    }
}
