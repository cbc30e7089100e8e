/*
 * Background Android service that runs one outbox sync each time it is started, resolving the sync
 * service from the Prism container. IntentService handles each intent on a worker thread, which waits
 * here for the sync to end, and this method logs any failure instead of letting it escape.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Droid.Helpers;
using Obrabex.Mobile.Mail.Common;
using Java.Util;
using Prism.Ioc;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Droid.Services
{
    [Service]
    public class AndroidOutboxSyncDispatcher : IntentService
    {
        public Func<Task> Task { get; set; }

        protected override void OnHandleIntent(Intent intent)
        {
            var logger = LoggerProvider.GetLogger();
            try
            {
                var syncService = ContainerLocator.Container.Resolve<IOutboxSyncService>();
                syncService.Sync().GetAwaiter().GetResult();
            }
            catch (CredentialException ex)
            {
                // Bad mailbox credentials are logged as an error; every other failure is logged
                // only as a warning.
                logger.LogError(CoreLoggingEventCodes.FailedValidatingOwaCredentials, ex,
                    "Invalid credentials, unable to access EWS mailbox");
            }
            catch (Exception ex)
            {
                logger.LogWarning(CoreLoggingEventCodes.SyncFailed, ex, "Outbox sync failed for mailbox");
            }
        }
    }
}
