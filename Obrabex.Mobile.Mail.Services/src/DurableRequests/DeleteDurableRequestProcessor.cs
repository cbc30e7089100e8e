/*
 * Runs one queued delete against Exchange and reports the outcome as a callback. Invoke copies the
 * tag, request id, request time and retry count from the request, stamps the dispatch time, calls
 * DeleteItem, and then sets Completed or Failed depending on whether DeleteItem recorded an error
 * on the callback. A missing item counts as success, and other exceptions from the delete are
 * stored on the callback instead of being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Ews;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public class DeleteDurableRequestProcessor : IDurableRequestProcessor
    {
        private readonly DurableRequest<DeleteOperationData> _request;
        private readonly IExchangeOperations _exchangeOperations;

        public DeleteDurableRequestProcessor(DurableRequest<DeleteOperationData> request, IExchangeOperations exchangeOperations)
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
            
            // Checked once, after the callback is built and before the delete; the token is not
            // passed to the delete call.
            cancellationToken.ThrowIfCancellationRequested();
            
            await DeleteItem(_request.RequestData, callback);

            // Relies on DeleteItem having set Error for any failure other than a missing item; OR
            // keeps any flags already on the callback.
            callback.Status |= callback.Error == null ? DurableRequestCallbackStatus.Completed : DurableRequestCallbackStatus.Failed;
            return callback;
        }

        private async Task DeleteItem(DeleteOperationData requestData, DurableRequestCallback callback)
        {
            try
            {
                // The stored delete mode is converted with FromInternal before the call, and
                // exceptions raised through the wrapper are sorted by the catch blocks below.
                await ExceptionHelper.InvokeActionWrapServiceResponseException(
                    () => _exchangeOperations.DeleteMessage(requestData.DeleteMode.FromInternal(), requestData.ItemId));
            }
            // We don't need to tell the user that they've already deleted it
            catch (ItemNotFoundException)
            {
            }
            catch (Exception ex)
            {
                // Keeping the exception on the callback lets Invoke mark it Failed without the
                // exception propagating.
                callback.SetError(ex);
            }
        }
    }
}
