/*
 * A flag set: each distinct value is its own bit, so statuses combine with |, and the aliases
 * share bits.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Models
{
    [Flags]
    public enum DurableRequestCallbackStatus
    {
        None = 0,
        Dispatched = 1,
        Completed = Dispatched,
        Handled = 2,
        Processed = Handled,
        Error = 4,
        Failed = Error,
        Cancelled = 8
    }
}
