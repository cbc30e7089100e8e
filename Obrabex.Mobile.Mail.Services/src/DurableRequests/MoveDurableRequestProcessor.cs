/*
 * Sends a queued move to Exchange and returns a callback whose Result holds the id that
 * MoveMessage returns. Status gets Dispatched when the move succeeded or the item was already
 * gone, and Error when any other exception was recorded.
 */
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public class MoveDurableRequestProcessor : IDurableRequestProcessor
    {
        private readonly DurableRequest<MoveOperationData> _request;
        private readonly IExchangeOperations _exchangeOperations;

        public MoveDurableRequestProcessor(
            DurableRequest<MoveOperationData> request,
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
                RequestId =_request.RequestId,
                RequestedOn =_request.RequestedOn,
                DispatchedAt = DateTimeOffset.UtcNow,
                RetryCount = _request.RetryCount
            };

            // A cancellation here throws before any server call, so no callback is produced.
            cancellationToken.ThrowIfCancellationRequested();

            await MoveItem(_request.RequestData, callback);

            callback.Status |= callback.Error == null ? DurableRequestCallbackStatus.Dispatched : DurableRequestCallbackStatus.Error;

            return callback;
        }

        private async Task MoveItem(MoveOperationData requestData, DurableRequestCallback callback)
        {
            try
            {
                // Result is set inside the wrapped action, so it stays unset when the call fails
                // or the item is missing; MoveCallbackHandler then skips folder sync and id
                // remapping.
                await ExceptionHelper.InvokeActionWrapServiceResponseException(
                    async () => callback.Result = await _exchangeOperations.MoveMessage(requestData.ItemId, requestData.TargetFolderId));
            }
            catch (ItemNotFoundException)
            {
                // ignored - nothing to do
            }
            catch (Exception ex)
            {
                // The error is stored rather than thrown, so the queue saves a failed callback.
                callback.SetError(ex);
            }
        }
    }
}
