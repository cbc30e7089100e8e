/*
 * Keeps one pull subscription to all mailbox folders and turns each batch of pulled events into
 * notifications grouped by folder. GetEvents first subscribes when asked to renew or when no
 * subscription is held, then pulls the events and groups them. Subscribe and GetEvents both copy
 * the subscription's watermark into _watermark after success. Reset drops the subscription, and
 * optionally the watermark, so the next GetEvents subscribes again from the saved watermark, or
 * with none when it was cleared.
 */
using System;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// Holds a pull subscription to the events of all folders and hands them out per folder. The watermark
    /// outlives a subscription, so a new subscription carries on where the last one stopped.
    /// </summary>
    public class EwsPullNotifier : IEwsPullNotifier
    {
        /// <summary>
        /// Passed as the subscription's timeout, which the EWS managed API takes in minutes.
        /// </summary>
        private const int TimeOut = 30;

        private static readonly EventType[] EventTypes =
        {
            EventType.NewMail, EventType.Created, EventType.Deleted, EventType.Modified, EventType.Moved, EventType.Copied
        };

        private readonly IExchangeOperations _exchangeOperations;
        private readonly ILogger _logger;
        private PullSubscription _subscription;
        /// <summary>
        /// Null until the first successful subscribe, and again after Reset(true).
        /// </summary>
        private string _watermark;

        public EwsPullNotifier(IExchangeOperations exchangeOperations, ILogger logger)
        {
            _exchangeOperations = exchangeOperations;
            _logger = logger;
        }

        public bool IsSubscribed() => _subscription != null;

        public async Task Subscribe()
        {
            _logger.LogInformation(EventCodes.SubscribingChangesNotifications, "Subscribing to change notifications.");

            try
            {
                // _subscription is assigned only on success, so if this throws, a subscription
                // held before and the watermark stay unchanged.
                _subscription = await _exchangeOperations.SubscribeToPullNotificationsOnAllFolders(TimeOut, _watermark, EventTypes);
                _watermark = _subscription.Watermark;
                _logger.LogInformation(EventCodes.CompletedSubscribingChangesNotifications, "Subscribed to change notifications. Id:[{0}]", _subscription.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(EventCodes.FailedSubscribingChangesNotifications, ex, "Failed to subscribe to change notifications.");
                throw;
            }
        }

        public async Task<ChangeNotifications> GetEvents(bool renewSubscribe = false)
        {
            // A renew request replaces a live subscription. Otherwise a new one is made only on
            // the first call or after Reset or a failed pull has cleared it.
            if (renewSubscribe || !IsSubscribed())
            {
                await Subscribe();
            }

            _logger.LogDebug(EventCodes.GetEvents, "Getting change notifications.");
            var result = new ChangeNotifications();

            try
            {
                var events = await _subscription.GetEvents();

                foreach (var itemEvent in events.ItemEvents)
                {
                    result.AddEvent(itemEvent.ParentFolderId, new ItemChangeNotification(itemEvent));

                    // A moved or copied item also has an old parent. A second, separate
                    // notification under that folder lets it see the change too, so one event can
                    // yield two entries.
                    if (itemEvent.OldParentFolderId != null)
                    {
                        result.AddEvent(itemEvent.OldParentFolderId, new ItemChangeNotification(itemEvent));
                    }
                }

                foreach (var folderEvent in events.FolderEvents)
                {
                    result.AddEvent(folderEvent.ParentFolderId, new FolderChangeNotification(folderEvent));
                }

                // Saved only after every event is grouped, so a failure keeps the watermark of the
                // last complete pull and resubscribing starts from there.
                _watermark = _subscription.Watermark;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(EventCodes.FailedGettingEvents, ex, "Failed to get change notifications.");
                // Drops the subscription but keeps the watermark, so the caller's next GetEvents
                // resubscribes from the saved watermark.
                Reset();
                throw;
            }

            return result;
        }

        public void Reset(bool resetWatermark = false)
        {
            _logger.LogInformation(EventCodes.ResetNotifications, "Resetting change notifications. Watermark:[{0}]", resetWatermark);
            _subscription = null;

            if (resetWatermark)
            {
                _watermark = null;
            }
        }
    }
}
