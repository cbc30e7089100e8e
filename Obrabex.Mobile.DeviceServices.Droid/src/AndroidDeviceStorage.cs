/*
 * Maps each storage category to a directory on Android, mostly under the current activity's
 * private files directory, and clears the WebView cookie store on request. Path lookups need
 * Platform.CurrentActivity to be set, because it is cast and dereferenced directly.
 */
using System;
using System.IO;
using Android.Content;
using Android.Webkit;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Services;
using Xamarin.Essentials;

namespace Obrabex.Mobile.DeviceServices.Droid
{
    public class AndroidDeviceStorage : BaseDeviceStorage
    {
        public AndroidDeviceStorage(ILogger logger)
            : base(logger)
        {
        }

        public override string GetStorageLocation(StorageKey key)
        {
            string basePath = ((Context)Platform.CurrentActivity).FilesDir.Path;

            // A null key resolves to the parent of the files directory, through a relative "../"
            // segment left in the returned path.
            if (key == null)
            {
                return Path.Combine(basePath, "../");
            }

            switch (key.Type)
            {
                case StorageType.Attachments:
                // Upload and Attachments share one folder.
                case StorageType.Upload:
                    return Path.Combine(basePath, "attachments");
                case StorageType.Infos:
                    return Path.Combine(basePath, "containers");
                case StorageType.Thumbnails:
                    return Path.Combine(basePath, "thumbnails");
                case StorageType.TempPreview:
                    return Path.GetTempPath();
                case StorageType.Logs:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logs");
            }

            // Any type not listed above falls back to the activity's cache directory.
            return ((Context)Platform.CurrentActivity).CacheDir.Path;
        }

        public override void DeleteAllCookies()
        {
            // Failures are logged and swallowed, so callers never see an exception.
            try
            {
                CookieManager.Instance?.RemoveAllCookie();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    CommonLoggingEventCodes.UnableToDeleteCookies,
                    ex,
                    "Failed to delete all cookies");
            }
        }
    }
}
