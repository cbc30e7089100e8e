using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Storage
{
    /// <summary>
    /// Storage Events
    /// </summary>
    public static class EventIds
    {
        // ***** Credential Service *******
        /// <summary>
        /// The get encryption key
        /// </summary>
        public static EventCode GetEncryptionKey = (EventCode)6000;

        /// <summary>
        /// The failed to get encryption key
        /// </summary>
        public static EventCode FailedToGetEncryptionKey = (EventCode)6001;

        /// <summary>
        /// The storing encryption keys
        /// </summary>
        public static EventCode StoringEncryptionKeys = (EventCode)6002;

        /// <summary>
        /// The failed storing encryption keys
        /// </summary>
        public static EventCode FailedStoringEncryptionKeys = (EventCode)6029;

        /// <summary>
        /// The failed storing package key
        /// </summary>
        public static EventCode FailedStoringPackageKey = (EventCode)6003;

        /// <summary>
        /// The failed to get package key
        /// </summary>
        public static EventCode FailedToGetPackageKey = (EventCode)6004;

        /// <summary>
        /// The failed to delete package key
        /// </summary>
        public static EventCode FailedToDeletePackageKey = (EventCode)6005;

        /// <summary>
        /// The failed purging old cache file
        /// </summary>
        public static EventCode FailedPurgingOldCacheFile = (EventCode)6006;


        // ******************************
        // ***** File Storage Service ***

        /// <summary>
        /// The saving folders
        /// </summary>
        public static EventCode SavingFolders = (EventCode)6007;

        /// <summary>
        /// The read folders
        /// </summary>
        public static EventCode ReadFolders = (EventCode)6008;

        /// <summary>
        /// The get single folder
        /// </summary>
        public static EventCode GetSingleFolder = (EventCode)6009;

        /// <summary>
        /// The updating folder
        /// </summary>
        public static EventCode UpdatingFolder = (EventCode)6010;

        /// <summary>
        /// The purging cache
        /// </summary>
        public static EventCode PurgingCache = (EventCode)6011;

        /// <summary>
        /// The purged file
        /// </summary>
        public static EventCode PurgedFile = (EventCode)6012;


        /// <summary>
        /// The setting folder as initialized
        /// </summary>
        public static EventCode SettingFolderAsInitialized = (EventCode)6013;

        /// <summary>
        /// The setting sync state
        /// </summary>
        public static EventCode SettingSyncState = (EventCode)6014;

        /// <summary>
        /// The getting attachment
        /// </summary>
        public static EventCode GettingAttachment = (EventCode)6015;

        /// <summary>
        /// The failed getting attachment
        /// </summary>
        public static EventCode FailedGettingAttachment = (EventCode)6016;


        // ******************************
        // ***** File Cache Service ***
        /// <summary>
        /// The saving attachment
        /// </summary>
        public static EventCode SavingAttachment = (EventCode)6017;

        /// <summary>
        /// The failed saving attachment
        /// </summary>
        public static EventCode FailedSavingAttachment = (EventCode)6018;

        /// <summary>
        /// The creating folder cache
        /// </summary>
        public static EventCode CreatingFolderCache = (EventCode)6019;


        // ******************************
        // ***** File Message Service ***
        /// <summary>
        /// The synchronize changes
        /// </summary>
        public static EventCode SyncChanges = (EventCode)6020;

        /// <summary>
        /// The item added
        /// </summary>
        public static EventCode ItemAdded = (EventCode)6021;
        
        /// <summary>
        /// The item removed
        /// </summary>
        public static EventCode ItemRemoved = (EventCode)6022;
        
        /// <summary>
        /// The item updated
        /// </summary>
        public static EventCode ItemUpdated = (EventCode)6023;
        
        /// <summary>
        /// The item read
        /// </summary>
        public static EventCode ItemRead = (EventCode)6024;

        /// <summary>
        /// The item reset
        /// </summary>
        public static EventCode ItemReset = (EventCode)6030;

        /// <summary>
        /// The folder changes saved
        /// </summary>
        public static EventCode FolderChangesSaved = (EventCode)6025;
        
        /// <summary>
        /// The failed saving folder changes
        /// </summary>
        public static EventCode FailedSavingFolderChanges = (EventCode)6026;

        /// <summary>
        /// The write sync state
        /// </summary>
        public static EventCode WriteSyncState = (EventCode)6027;

        /// <summary>
        /// The read sync state
        /// </summary>
        public static EventCode ReadSyncState = (EventCode)6028;

    }
}
