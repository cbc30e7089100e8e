using System;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Services
{
    public class BackgroundSyncService : IBackgroundSyncService
    {
        
        private readonly IDeviceServices _deviceServices;
        private readonly IMailboxProvider _mailboxProvider;
        private readonly IDurableRequestQueueProcessor _requestQueueProcessor;

        /// <summary>
        /// Background sync service constructor
        /// </summary>
        /// <param name="mailboxProvider">Mailbox factory</param>
        public BackgroundSyncService(IMailboxProvider mailboxProvider, IDeviceServices deviceServices, IDurableRequestQueueProcessor requestQueueProcessor)
        {
            _mailboxProvider = mailboxProvider;
            _deviceServices = deviceServices;
            _requestQueueProcessor = requestQueueProcessor;
        }

        /// <summary>
        /// Used to performs background sync operations
        /// </summary>
        /// <param name="fetchNewMessages">True if new emails that are not in the background queue should be fetched.</param>
        public async Task<BackgroundSyncResult> PerformSync(bool fetchNewMessages)
        {
            var result = new BackgroundSyncResult();
            try
            {
                var queueProcessedCount = 0;
                var newEmailsCount = 0;

                IMailbox mailbox = null;

                //Check if we have a mobile mailbox before attempting queue processessing
                if (_deviceServices.Settings.GetMailboxType() != MailboxType.Mobile)
                {
                    using (var syncAbortCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                    {
                        queueProcessedCount = await _requestQueueProcessor.ProcessQueue(syncAbortCts.Token);
                    }
                }

                if (fetchNewMessages)
                {
                    //This will get the active mailbox installed in mailbox provider
                    mailbox = _mailboxProvider.GetActiveMailbox();
                    if (mailbox != null)
                    {
                        //Retrieve new mailbox changes here
                        var changed = await mailbox.GetChanges(false, false);
                        newEmailsCount = changed.Count;

                        //Show a notification when there is new mail and show a different message if we detect a gateway action
                        if (newEmailsCount > 0)
                        {
                            _deviceServices.Notifications.ShowNewMessageNotification(changed.HasGatewayRequests);
                        }
                    }
                }

                if (queueProcessedCount > 0 || newEmailsCount > 0)
                {
                    result.Message = $"PerformSync finished. Processed {queueProcessedCount} queue items and got {newEmailsCount} new emails.";
                    result.Status = BackgroundSyncResultStatus.Success;
                }
                else if (fetchNewMessages && mailbox == null)
                {
                    result.Message = $"PerformSync finished. No queue entries and could not find mailbox.";
                    result.Status = BackgroundSyncResultStatus.Failed;
                }
                else
                {
                    result.Message = $"PerformSync finished. No queue entries or new emails.";
                    result.Status = BackgroundSyncResultStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                result.Message = $"PerformSync failed. Exception:\n\r{ex}";
                result.Status = BackgroundSyncResultStatus.InternalFail;
            }

            return result;
        }
    }
}
