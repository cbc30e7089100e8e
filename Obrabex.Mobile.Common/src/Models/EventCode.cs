/*
 * Numeric code carried by every log entry. Most codes are cast from an int where they are
 * declared (see CommonLoggingEventCodes); the few named here are used directly by callers.
 */
namespace Obrabex.Mobile.Common.Models
{
    public enum EventCode
    {
        ViewModelProperty = 13000,
        DeviceCacheSizeError = 13001,
        CacheFailedEvent = 13002,
        DeviceKeyCache = 13003,
        DeviceMailboxCache = 13004,
        DeviceThumbnailCache = 13005
    }
}
