/*
 * Sends a queued mark-as-read or mark-as-unread request to Exchange and returns a callback
 * describing the outcome. The callback copies the request's tag, id, request time and retry count.
 * It is marked Dispatched when the call succeeded or the item no longer exists, and Error
 * otherwise.
 */
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Ews.Exchange;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public class MarkAsDurableRequestProcessor : IDurableRequestProcessor
    {
        private readonly DurableRequest<MarkAsOperationData> _request;
        private readonly IExchangeOperations _exchangeOperations;

        public MarkAsDurableRequestProcessor(
            DurableRequest<MarkAsOperationData> request,
            IExchangeOperations exchangeOperations)
        {
            _request = request;
            _exchangeOperations = exchangeOperations;
        }

        public async Task<DurableRequestCallback> Invoke(CancellationToken cancellationToken)
        {
            var callback = new DurableRequestCallback
            {
                Tag = _request.Tag,
                RequestId = _request.RequestId,
                RequestedOn = _request.RequestedOn,
                DispatchedAt = DateTimeOffset.UtcNow,
                RetryCount = _request.RetryCount
            };

            // Cancelling here throws before any server call, so no callback is returned and the
            // queue treats the request as interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            await MarkItemAs(_request.RequestData, callback);

            callback.Status |= callback.Error == null ? DurableRequestCallbackStatus.Dispatched : DurableRequestCallbackStatus.Error;

            return callback;
        }

        private async Task MarkItemAs(MarkAsOperationData requestData, DurableRequestCallback callback)
        {
            try
            {
                // A missing item counts as done, so the callback keeps no error and is marked
                // Dispatched.
                await ExceptionHelper.InvokeActionWrapServiceResponseException(() => _exchangeOperations.MarkAsMessage(requestData.MarkAsRead, requestData.ItemId));
            }
            catch (ItemNotFoundException)
            {
                // ignored - nothing to do
            }
            catch (Exception ex)
            {
                // SetError records the exception on the callback instead of throwing, so the queue
                // still receives and stores a callback.
                callback.SetError(ex);
            }
        }
    }
}
