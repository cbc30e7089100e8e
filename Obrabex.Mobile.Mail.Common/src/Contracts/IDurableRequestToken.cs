/*
 * Exposes the read-only bookkeeping of a queued request, such as identity, tag, activity and retry
 * history; LastAttempted is nullable.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IDurableRequestToken
    {
        bool Active { get; }
        DateTime? LastAttempted { get; }
        DateTime RequestedOn { get; }
        Guid RequestId { get; }
        int RetryCount { get; }
        string Tag { get; }
    }
}
