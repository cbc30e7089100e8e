/*
 * Completes MarkAsRead and MarkAsUnread callbacks: a dispatched callback without error is reported
 * to analytics and flagged Handled. The result's Success is simply whether the callback carries no
 * error.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public class MarkAsCallbackHandler : IDurableRequestCallbackHandler
    {
        private readonly IAnalyticsService _analyticsService;

        public Guid Id { get; }

        public MarkAsCallbackHandler(IAnalyticsService analyticsService)
        {
            // A new Guid per instance identifies which handler produced each result.
            Id = Guid.NewGuid();
            _analyticsService = analyticsService;
        }

        public bool IsProcessable(DurableRequestCallback callback)
        {
            return callback.Tag == "MarkAsRead" || callback.Tag == "MarkAsUnread";
        }

        public async Task<CallbackHandlerResult> Invoke(DurableRequestCallback callback,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // A callback with no error that is not yet Dispatched is left unflagged but is still
            // reported as a success.
            if (!callback.IsError && callback.Status.HasFlag(DurableRequestCallbackStatus.Dispatched))
            {
                await _analyticsService.RaiseEvent("QueuedMarkAsOperationComplete", 
                    "RequestId", callback.RequestId.ToString());
                callback.Status |= DurableRequestCallbackStatus.Handled;
            }

            return new CallbackHandlerResult
            {
                Id = Id,
                Success = !callback.IsError
            };
        }
    }
}
