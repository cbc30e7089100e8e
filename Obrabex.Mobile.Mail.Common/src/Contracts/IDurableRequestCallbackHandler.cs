/*
 * Declares a callback handler identified by a Guid that first reports whether it can process a
 * callback, then invokes it asynchronously with optional cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IDurableRequestCallbackHandler
    {
        Guid Id { get; }
        bool IsProcessable(DurableRequestCallback callback);
        Task<CallbackHandlerResult> Invoke(DurableRequestCallback callback, CancellationToken cancellationToken = default(CancellationToken));
    }
}
