/*
 * Central table of numeric EventCode values used when logging, each cast from an int and grouped
 * by topic so that every log call carries a stable code. Callers such as CommonLoggingExtensions
 * pass these fields by name.
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common
{
    public static class CommonLoggingEventCodes
    {
        public static EventCode FailedClearingAppStorage = (EventCode)1900;
        public static EventCode FailedToSaveAttachment = (EventCode)1901;


        public static EventCode FailedGettingDeviceRegion = (EventCode)7003;

        // Load Contacts Codes
        public static EventCode LoadContactsFailed = (EventCode)9500;

        // Load Contact Photos Codes
        public static EventCode ContactPhotoLoadFailed = (EventCode)9501;

        // Service Codes
        public static readonly EventCode UpdateAppSettingsAttributesFailed = (EventCode)9950;

        // Cookies
        public static readonly EventCode UnableToDeleteCookies = (EventCode)10000;

        public static readonly EventCode FailedGettingPresentedViewController = (EventCode) 11000;
        public static readonly EventCode FailedInvokingDismissAction = (EventCode) 11001;

        public static readonly EventCode MailboxContextUpgradeSchemaFailed = (EventCode) 12000;

        /// <summary>
        /// The list is not in numeric order, and this 1408 code sits among higher ranges, so check
        /// the whole class before choosing a new number; at present no value appears twice.
        /// </summary>
        public static EventCode UsingGlobalCatalogResult = (EventCode)1408;

        //Keys Codes
        public static EventCode FailedToGetKey = (EventCode)1104;
        public static EventCode GettingKeyFromCache = (EventCode)1105;
        public static EventCode FailedKeyFromCache = (EventCode)1106;
        public static EventCode FailedtoCacheKey = (EventCode)1107;
        public static EventCode FailedToDeleteKeyFromCache = (EventCode)1108;

        public static EventCode FailedToDecryptPackage = (EventCode) 1109;

        public static EventCode FailedContactingESI = (EventCode) 1500;
        public static EventCode UsingCachedESIKey = (EventCode) 1501;

    }
}
