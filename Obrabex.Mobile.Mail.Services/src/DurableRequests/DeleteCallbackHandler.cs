/*
 * Recognises callbacks whose tag is exactly "Delete", and for each one that finished without error
 * raises an analytics event carrying the request id and adds the Processed flag to its status. The
 * result always carries this handler's Id, and its success value comes only from the callback's
 * error flag, so a failed callback still gets a result, with Success false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public class DeleteCallbackHandler : IDurableRequestCallbackHandler
    {
        private readonly IAnalyticsService _analyticsService;

        public Guid Id { get; }

        public DeleteCallbackHandler(IAnalyticsService analyticsService)
        {
            // A fresh identifier for each instance, so results from two handler instances can be
            // told apart.
            Id = Guid.NewGuid();
            
            _analyticsService = analyticsService;
        }

        public bool IsProcessable(DurableRequestCallback callback)
        {
            return callback.Tag == "Delete";
        }

        public async Task<CallbackHandlerResult> Invoke(DurableRequestCallback callback, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!callback.IsError && callback.Status.HasFlag(DurableRequestCallbackStatus.Completed))
            {
                await _analyticsService.RaiseEvent("QueuedDeleteOperationComplete",
                    "RequestId", callback.RequestId.ToString());

                // Status is a flags value, so OR keeps Completed and adds Processed; callbacks
                // that erred or have not completed are left without Processed.
                callback.Status |= DurableRequestCallbackStatus.Processed;
            }

            return new CallbackHandlerResult
            {
                Id = Id,
                Success = !callback.IsError
            };
        }
    }
}
