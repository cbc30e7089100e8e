/*
 * Completes Move callbacks once a move request has been sent to the server. For a callback without
 * error it removes the placeholder copy of the message from the target folder cache and announces
 * that removal. When the server returned a new item id, it also syncs the target folder if needed
 * and rewrites the item id in related queued Delete, MarkAs and Move requests. It then flags the
 * callback Handled, and Success in the result is simply the absence of an error.
 */
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Prism.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public class MoveCallbackHandler : IDurableRequestCallbackHandler
    {
        private readonly IDurableRequestStore _requestStore;
        private readonly IMailboxProvider _mailboxProvider;
        private readonly IDeviceCache _deviceCache;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalyticsService _analyticsService;

        public Guid Id { get; }

        public MoveCallbackHandler(IDurableRequestStore requestStore,
            IMailboxProvider mailboxProvider,
            IDeviceCache deviceCache,
            IEventAggregator eventAggregator,
            IAnalyticsService analyticsService)
        {
            // Unique per instance and returned in every result.
            Id = Guid.NewGuid();
            _requestStore = requestStore;
            _mailboxProvider = mailboxProvider;
            _deviceCache = deviceCache;
            _eventAggregator = eventAggregator;
            _analyticsService = analyticsService;
        }

        public bool IsProcessable(DurableRequestCallback callback)
        {
            return callback.Tag == "Move";
        }

        public async Task<CallbackHandlerResult> Invoke(DurableRequestCallback callback,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!callback.IsError)
            {
                // The original request is reloaded from the store for the item and target folder
                // ids, which the callback does not carry.
                var originalRequest = await _requestStore.GetRequest(callback.RequestId);
                var moveOperationData = originalRequest.DataAs<MoveOperationData>();

                // The placeholder is cleared before cancellation is checked, so even a cancelled
                // handling run removes it.
                ClearTemporaryMessage(moveOperationData);

                cancellationToken.ThrowIfCancellationRequested();

                // callback.Result holds the id the server gave the moved message; without it there
                // is nothing to sync or remap.
                if (callback.Status.HasFlag(DurableRequestCallbackStatus.Dispatched) && !string.IsNullOrEmpty(callback.Result))
                {
                    var mailbox = _mailboxProvider.GetActiveMailbox();

                    var toFolder = await mailbox.GetFolder(moveOperationData.TargetFolderId);
                    try
                    { 
                        // Sync runs only when the folder exists and does not already hold the new
                        // id.
                        if (toFolder != null && !toFolder.ContainsMessage(callback.Result))
                        {
                            await toFolder.Sync(true);
                        }
                    }
                    catch (NotFoundException)
                    {
                        // ignored -  errors in move could mean the message is not in the folder
                    }

                    // Example: a queued MarkAsRead for item A, created before A's move finished,
                    // gets its ItemId changed to the returned id so it acts on the moved message.
                    await _requestStore.UpdateRelatedRequests<MailboxOperationData>(
                        callback.RequestId,
                        new[]
                        {
                        "Delete",
                        "MarkAsRead",
                        "MarkAsUnread",
                        "Move"
                        },
                        data => data.ItemId == moveOperationData.ItemId,
                        data => data.ItemId = callback.Result);
                }

                cancellationToken.ThrowIfCancellationRequested();

                await _analyticsService.RaiseEvent("QueuedMoveOperationComplete", 
                    "RequestId", callback.RequestId.ToString());
                // Handled tells the queue's next pass to leave this callback alone.
                callback.Status |= DurableRequestCallbackStatus.Handled;
            }

            return new CallbackHandlerResult
            {
                Id = Id,
                Success = !callback.IsError
            };
        }

        /// <summary>
        /// Drops the temporary item from the target folder cache, if that cache exists, and
        /// publishes a Delete change for it so views of that folder remove it.
        /// </summary>
        private void ClearTemporaryMessage(MoveOperationData moveOperationData)
        {
            // The move operation will create a temporary message not on the server
            // so that it can be shown in the move to folder until the queued operation
            // moves the message proper. Here we remove that temporary message so the
            // server synched version can be used 
            var targetFolderCache = _deviceCache
                .GetMailboxCache(string.Empty)
                .GetFolderCache(moveOperationData.TargetFolderId);

            if (targetFolderCache != null)
            {
                targetFolderCache.Remove(moveOperationData.ItemId);
            }

            var payload = new FolderChangeEventPayload(moveOperationData.TargetFolderId);
            payload.Changes.Add(new ItemChangeMessage(
                    moveOperationData.ItemId,
                    FolderChangeEventType.Delete,
                    DateTime.UtcNow));
            _eventAggregator.GetEvent<FolderChangeEvent>().Publish(payload);
        }
    }
}
