/*
 * Gives named EventCode values to log events by casting each integer to EventCode, so that callers
 * such as the ILogger extensions in EwsLoggerExtensions pass a name instead of a bare number. Most
 * codes sit in the 5000 range. A second set runs from 2020 to 2200, and the Graph search failure
 * alone takes 3000. Every number in the class is distinct, so a code found in a log maps back to
 * exactly one field. Any new field must be checked against every range, not only its neighbours.
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Ews
{
    internal static class EventCodes
    {
        /// <summary>
        /// 5001 opens the 5000 range. The fields below are grouped by operation, and a start code
        /// is usually followed by its failure code at the next number.
        /// </summary>
        public static EventCode SendMailMessage = (EventCode)5001;

        /// <summary>
        /// The plain get and its failure use 5002 and 5003, while the cache and download variants
        /// move to 5102 and 5103, so sorting by number splits this group.
        /// </summary>
        public static EventCode GetFolders = (EventCode)5002;
        public static EventCode GetFoldersUsingCache = (EventCode)5102;
        public static EventCode GetFoldersDownloading = (EventCode)5103;
        public static EventCode GetFoldersFailed = (EventCode)5003;

        public static EventCode SearchContacts = (EventCode)5004;
        public static EventCode SearchContactsFailed = (EventCode)5005;

        public static EventCode SavingMessageToDrafts = (EventCode)5006;
        public static EventCode SavingMessageToDraftsFailed = (EventCode)5007;

        public static EventCode DeletingMessage = (EventCode)5008;
        public static EventCode DeletingMessageFailed = (EventCode)5009;

        public static EventCode MovingMessage = (EventCode)5010;
        public static EventCode MovingMessageFailed = (EventCode)5011;

        public static EventCode ValidatingUserCredentials = (EventCode)5012;
        public static EventCode FailedValidatingUserCredentials = (EventCode)5013;
        public static EventCode PerformExchangeSync = (EventCode)5014;
        public static EventCode CacheSyncFailed = (EventCode)5015;
        public static EventCode SyncError = (EventCode)5016;
        public static EventCode SyncItemRemoved = (EventCode)5017;

        public static EventCode IncompatibleType = (EventCode)5018;
        public static EventCode FailedDownloadingMessage = (EventCode)5019;
        /// <summary>
        /// 5020 is not assigned, so SyncStop follows FailedDownloadingMessage with a gap of two.
        /// </summary>
        public static EventCode SyncStop = (EventCode)5021;

        public static EventCode MailboxInitializeFailed = (EventCode)5022;
        public static EventCode FailedSubscribingChangesNotifications = (EventCode)5023;
        /// <summary>
        /// 5039 is the highest code in the 5000 block even though it sits among 5023–5029, so a
        /// code appended after 5038 cannot reuse 5039.
        /// </summary>
        public static EventCode FailedUnsubscribingChangesNotifications = (EventCode)5039;
        public static EventCode SubscribingChangesNotifications = (EventCode)5024;
        public static EventCode CompletedSubscribingChangesNotifications = (EventCode)5025;
        public static EventCode SubscriptionEventError = (EventCode)5026;
        public static EventCode SubscriptionEventReceived = (EventCode)5027; 
        public static EventCode SubscriptionDisconnected = (EventCode)5028;
        public static EventCode SubscriptionChangeFired = (EventCode)5029;
        public static EventCode FailedGettingEvents = (EventCode)5030; 
        public static EventCode CouldNotFindFolder = (EventCode)5031;
        public static EventCode SyncFolder = (EventCode)5032;
        public static EventCode SyncItemAdded = (EventCode)5033;
       
        /// <summary>
        /// 5034 is not assigned, so SyncItemModified follows SyncItemAdded at 5035.
        /// </summary>
        public static EventCode SyncItemModified = (EventCode)5035;
        public static EventCode FailedToExpandList = (EventCode)5036;

        public static EventCode LazyCreatingFolder = (EventCode)5037;
        public static EventCode SkippingLazyCreate = (EventCode)5038;


        /// <summary>
        /// A second block starts here at 2020 and runs without gaps to 2034, then jumps to 2054 and
        /// to 2100–2102 further down.
        /// </summary>
        public static EventCode FailedGettingUnreadCount = (EventCode)2020;
        public static EventCode FailedGettingTotalMessagesCount = (EventCode)2021;

        public static EventCode SyncOutbox = (EventCode)2022;
        public static EventCode SyncMessage = (EventCode)2023;
        public static EventCode SendMessageToExchange = (EventCode)2024;
        public static EventCode SyncMessageFailed = (EventCode)2025;
        public static EventCode PurgeCache = (EventCode)2026;
        public static EventCode GetMessageContent = (EventCode)2027;
        public static EventCode GetExchangeConnection = (EventCode)2028;
        public static EventCode FailedAddingOutboxMessage = (EventCode)2029;
        public static EventCode MarkingAsRead = (EventCode)2030;
        public static EventCode CancelingSend = (EventCode)2031;
        public static EventCode RetrySend = (EventCode)2032;
        public static EventCode ClearCache = (EventCode)2033;
        public static EventCode MarkingAsUnread = (EventCode)2034;
        public static EventCode FolderCacheAccessError = (EventCode)2054;
        public static EventCode ResetNotifications = (EventCode)2100;
        public static EventCode GetEvents = (EventCode)2101;
        public static EventCode SyncStarted = (EventCode)2102;

        /// <summary>
        /// The two search failures stand apart from both blocks: 2200 here, and 3000 for the Graph
        /// search, the only code in the 3000s.
        /// </summary>
        public static EventCode EWSSearchFailed = (EventCode)2200;
        public static EventCode GraphSearchFailed = (EventCode)3000;
    }
}
