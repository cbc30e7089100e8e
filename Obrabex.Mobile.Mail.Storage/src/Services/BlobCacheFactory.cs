/*
 * Configures Akavache's global BlobCache for this application and hands out its user-account
 * cache; a reset shuts the caches down and starts them again.
 */
using System;
using Akavache;

namespace Obrabex.Mobile.Mail.Storage.Services
{
    public class BlobCacheFactory : IBlobCacheFactory
    {
        private const string AppName = "Obrabex.Mobile.Mail";

        public BlobCacheFactory()
        {
            BlobCache.ApplicationName = AppName;
            BlobCache.ForcedDateTimeKind = DateTimeKind.Utc;
        }

        public IBlobCache GetCache()
        {
            return BlobCache.UserAccount;
        }

        public void ResetCache()
        {
            // Waits synchronously for shutdown to finish before registering again.
            BlobCache.Shutdown().Wait();

            Registrations.Start(AppName);
        }
    }
}
