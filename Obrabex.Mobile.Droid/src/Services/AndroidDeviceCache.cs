/*
 * The device cache (package keys and mailbox caches) kept in the app's files folder.
 */
using Android.App;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Storage.Services;

namespace Obrabex.Mobile.Droid.Services
{
    public class AndroidDeviceCache : DeviceCache, IKeyStorageProvider
    {
        public AndroidDeviceCache(ILogger logger, IDeviceCrypto crypto, IDeviceStorage storage)
            : base(logger, crypto, storage, () => Application.Context.FilesDir.Path)
        {
        }
    }
}
