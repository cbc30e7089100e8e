/*
 * Works through a persistent queue of durable requests one at a time. Each request is fetched from
 * the store and, unless its callback is already marked Dispatched, sent through a processor from
 * the factory. Its callback then goes to every handler that accepts it. When all matching handlers
 * succeed the request is deleted; otherwise it is saved and reactivated for a later run. A
 * single-slot semaphore keeps runs from overlapping, and Initialize is meant to run before
 * ProcessQueue so that requests left active by an interrupted run are reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akavache.Sqlite3.Internal;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public class DurableRequestQueueProcessor : IDurableRequestQueueProcessor
    {
        private readonly IDeviceSettings _deviceSettings;
        private readonly IDurableRequestProcessorFactory _durableRequestProcessorFactory;
        private readonly IDurableRequestStore _durableRequestStore;
        /// <summary>
        /// May be null or empty; callbacks are then neither handled nor deleted, and each request
        /// is only reactivated.
        /// </summary>
        private readonly IEnumerable<IDurableRequestCallbackHandler> _handlers;
        /// <summary>
        /// Set only after ResetActiveRequests completes, so a failed reset leaves it false and the
        /// next Initialize call tries again.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// One slot, taken with a zero timeout in ProcessQueue, so a second concurrent run returns
        /// 0 at once instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private readonly ILogger _logger;
        private readonly IAnalyticsService _analyticsService;

        public DurableRequestQueueProcessor(
            IDurableRequestStore durableRequestStore,
            IDurableRequestProcessorFactory durableRequestProcessorFactory,
            IDeviceSettings deviceSettings,
            IEnumerable<IDurableRequestCallbackHandler> callbackHandlers,
            ILogger logger,
            IAnalyticsService analyticsService)
        {
            _durableRequestStore = durableRequestStore;
            _durableRequestProcessorFactory = durableRequestProcessorFactory;
            _deviceSettings = deviceSettings;
            _handlers = callbackHandlers;
            _logger = logger;
            _analyticsService = analyticsService;
        }

        /// <summary>
        /// Once a reset has succeeded, returns true without touching the store again.
        /// </summary>
        public async Task<bool> Initialize()
        {
            if (!_isInitialized)
            {
                await InitializeInternal();
            }
            return _isInitialized;
        }

        /// <summary>
        /// Counts loop passes that reach the bottom, whether they succeeded, failed, were skipped
        /// or were cancelled; passes ended by a break (no connectivity, empty queue, or an error
        /// before a request was fetched) are not counted.
        /// </summary>
        public async Task<int> ProcessQueue(CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();

            var totalRequestsProcessed = 0;
            var successfulRequestsProcessed = 0;
            var operationCancelled = false;

            if (await _lock.WaitAsync(0, cancellationToken))
            {
                while (!operationCancelled)
                {
                    DurableRequest request = null;
                    Exception error = null;
                    var reactivate = true;

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Being offline ends the run before any request is fetched.
                        if (!_deviceSettings.HasInternetConnectivity())
                        {
                            break;
                        }

                        request = await _durableRequestStore.Next();
                        if (request == null)
                        {
                            break;
                        }

                        // A callback already flagged Handled needs no more work, so the pass only
                        // counts it; it is neither deleted nor reactivated here.
                        if (request.Callback == null || !request.Callback.Status.HasFlag(DurableRequestCallbackStatus.Handled))
                        {
                            // Stays null when the callback was already dispatched or the factory
                            // has no processor for the request; that null later selects the
                            // 60-second reactivation delay.
                            IDurableRequestProcessor processor = null;

                            // Has a callback already been created for this request? If its status
                            // is marked as having been 'Dispatched' then do not redispatch the
                            // request
                            if (request.Callback == null || !request.Callback.Status.HasFlag(DurableRequestCallbackStatus.Dispatched))
                            {
                                processor = _durableRequestProcessorFactory.GetRequestProcessor(request);

                                // If we have a processor wrapping the request then ask it to
                                // process the request
                                if (processor != null)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    // The callback is saved right after dispatch, so if the run
                                    // stops before handling, the Dispatched flag keeps the next
                                    // run from sending the operation again.
                                    request.Callback = await processor.Invoke(cancellationToken);
                                    await _durableRequestStore.UpdateRequest(request);
                                }
                            }

                            cancellationToken.ThrowIfCancellationRequested();
                            if (request.Callback != null && _handlers != null && _handlers.Any())
                            {
                                // Every handler whose IsProcessable accepts the callback is
                                // started by ToList, and WhenAll then awaits them together.
                                var handlerOperations =  _handlers
                                    .Where(h => h.IsProcessable(request.Callback))
                                    .Select(h => h.Invoke(request.Callback, cancellationToken))
                                    .ToList();

                                if (handlerOperations.Any())
                                {
                                    var responses = await Task.WhenAll(handlerOperations);
                                    // Only a success from every matching handler removes the
                                    // request from the store and skips reactivation.
                                    if (responses.All(r => r.Success))
                                    {
                                        await _durableRequestStore.DeleteRequest(request.RequestId);
                                        successfulRequestsProcessed++;
                                        reactivate = false;
                                    }
                                    else 
                                    {
                                        // This cannot be adequately handled for
                                        // multiple callback handlers so this will
                                        // throw if it occurs
                                        if(responses.Length > 1)
                                        {
                                            // Reached when two or more handlers matched and any of
                                            // them failed; the catch below logs it like any other
                                            // error.
                                            throw new NotSupportedException($"Only error handling for a single callback handler is supported. Request {request.Tag} had more than one callback handler process the request.");
                                        }

                                        // Saves the callback, including any status or error the
                                        // single handler set on it, before the request is
                                        // reactivated.
                                        await _durableRequestStore.UpdateRequest(request);
                                    }
                                }
                                else
                                {
                                    // No handler accepted the callback's tag, so the pass ends as
                                    // an error.
                                    throw new NotSupportedException($"All durable requests must have a handler configured capable of processing the request callback. Request {request.Tag}  has no suitable callback handler.");
                                }
                            }

                            if (reactivate)
                            {
                                // Example: a request dispatched on this pass whose handler failed
                                // is reactivated with no delay value, while one whose callback was
                                // already Dispatched, or that had no processor, gets UtcNow plus
                                // 60 seconds.
                                await  _durableRequestStore.ReactivateRequest(request, processor != null ? default(DateTimeOffset?) : DateTimeOffset.UtcNow.AddSeconds(60));
                            }

                            processor = null;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // The error check and the count below still run for this pass before the
                        // while condition stops the loop.
                        operationCancelled = true;

                        await _analyticsService.RaiseEvent("QueueProcessorCancelled");

                        // If we had a request then update it to show it was cancelled
                        // and reactivate it allowing it to be reprocessed
                        if (request != null)
                        {
                            if (request.Callback != null)
                            {
                                // Adds Cancelled to the callback's existing flags, then the
                                // request is put back with a 15-second delay.
                                request.Callback.Status |= DurableRequestCallbackStatus.Cancelled;
                            }

                            try
                            {
                                await _durableRequestStore.ReactivateRequest(request, DateTimeOffset.UtcNow.AddSeconds(15));
                            }
                            catch (Exception e)
                            {
                                // Squash error on reactivation of request
                                error = e;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Kept so the shared reporting block below can log it; the loop then moves
                        // on unless no request was fetched.
                        error = ex;
                    }

                    if (error != null)
                    {
                        // A SQLite failure also makes the store reset its cache before the error
                        // is reported.
                        if (error is SQLiteException)
                        {
                            _durableRequestStore.ResetCache();
                            await _analyticsService.RaiseEvent("QueueProcessorResettingBlobCache");
                        }

                        await _analyticsService.RaiseEvent("QueueProcessorException", new Dictionary<string, string>
                            {
                                { "QueueProcessorExceptionMessage", error.Message },
                                { "QueueProcessorExceptionStackTrace", error.StackTrace }
                        });

                        _logger.LogError(
                            CoreLoggingEventCodes.DurableRequestQueueProcessorFailed,
                            error,
                            "Unexpected failure when processing the queue");

                        // No request could be fetched so stop processing this run
                        if (request == null)
                        {
                            break;
                        }
                    }

                    totalRequestsProcessed++;
                    error = null;
                }

                // Released only after the loop ends, so the whole run of the queue holds it.
                _lock.Release();
            }

            sw.Stop();

            return totalRequestsProcessed;
        }

        private async Task InitializeInternal()
        {
            // There shouldn't really be any active requests but if there are,
            // reset them and cancel any callbacks. This caters for when the app
            // is force closed on a platform such as iOS and the queue process has to be
            // interrupted. On next run all requests which were interrupted will be reactivated
            await _durableRequestStore.ResetActiveRequests();

            _isInitialized = true;
        }
    }
}
