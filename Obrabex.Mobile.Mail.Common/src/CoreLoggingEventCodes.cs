/*
 * Central table of the EventCode values that the mail parts log with, each cast from an int and
 * grouped by topic in its own range of hundreds (4000-4899; CommonLoggingEventCodes and the parts'
 * own tables use other ranges).
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common
{
    /// <summary>
    /// The values are static readonly fields rather than constants, so they are set when the class
    /// is first used and cannot serve as case labels or attribute arguments. The table holds 90
    /// codes in nine groups. Within each group the numbers run without gaps from the group's
    /// hundred, and no two fields share a value. Each value is an explicit cast from an int, so a
    /// repeated number would still build and would make two kinds of log entry share one code; a
    /// new code takes the next free number in its group.
    /// </summary>
    public static class CoreLoggingEventCodes
    {
        // App start
        public static readonly EventCode AppStartup = (EventCode)4000;
        /// <summary>
        /// App start uses 4000 to 4003, four codes, so the next free value is 4004.
        /// </summary>
        public static readonly EventCode AppModeSetWithoutEsiCreds = (EventCode)4001;
        public static readonly EventCode DeviceUnlockOnStartupFailed = (EventCode)4002;
        public static readonly EventCode MailboxRemoved = (EventCode)4003;

        // Reading messages
        public static readonly EventCode OpenMessageId = (EventCode)4100;
        /// <summary>
        /// Reading messages runs from 4100 to 4111, twelve codes. Callers refer to the field names
        /// as they stand, OpenMessagFailedId included, so renaming a field changes every call site.
        /// </summary>
        public static readonly EventCode OpenMessagFailedId = (EventCode)4101;
        public static readonly EventCode OpeningMessage = (EventCode)4102;
        public static readonly EventCode FailedOpeningMessage = (EventCode)4103;
        public static readonly EventCode GettingSourceMessage = (EventCode)4104;
        public static readonly EventCode DecryptingMessage = (EventCode)4105;
        public static readonly EventCode FailedToDecrypt = (EventCode)4106;
        public static readonly EventCode GettingPackageKey = (EventCode)4107;
        public static readonly EventCode OpenAttachmentId = (EventCode)4108;
        public static readonly EventCode FailedMarkingMessageAsRead = (EventCode)4109;
        public static readonly EventCode FailedGettingMoreMessages = (EventCode)4110;
        /// <summary>
        /// Last reading code: 4112 is the next free value, and the group has room up to 4199.
        /// </summary>
        public static readonly EventCode ContextActionsCellThrewNullRef = (EventCode)4111;

        // Composing and sending
        public static readonly EventCode ReplyingToMessageId = (EventCode)4200;
        /// <summary>
        /// Composing and sending occupies 4200 to 4211, which is 4211 minus 4200 plus one, twelve
        /// codes.
        /// </summary>
        public static readonly EventCode ReplyMessageFailedId = (EventCode)4201;
        public static readonly EventCode SendingMessage = (EventCode)4202;
        public static readonly EventCode SendMessageFailed = (EventCode)4203;
        public static readonly EventCode SendMessageFailedNoConnectivity = (EventCode)4204;
        public static readonly EventCode ComposeInitializationFailed = (EventCode)4205;
        public static readonly EventCode FailedToLoadForwardedAttachment = (EventCode)4206;
        public static readonly EventCode FailedAttachingFileToMessage = (EventCode)4207;
        public static readonly EventCode FailedToSaveMessageToDrafts = (EventCode)4208;
        public static readonly EventCode FailedReattemptingMessage = (EventCode)4209;
        public static readonly EventCode FailedChangingMessageClassification = (EventCode)4210;
        /// <summary>
        /// The next free composing value is 4212.
        /// </summary>
        public static readonly EventCode ChangeClassificationFailedNoConnectivity = (EventCode)4211;

        // Mailbox operations
        public static readonly EventCode DeletingMessage = (EventCode)4300;
        /// <summary>
        /// Mailbox operations take 4300 to 4310, eleven codes.
        /// </summary>
        public static readonly EventCode DeletingMessageFailed = (EventCode)4301;
        public static readonly EventCode MoveMessage = (EventCode)4302;
        public static readonly EventCode FailedRefreshingFolder = (EventCode)4303;
        public static readonly EventCode FailedToSyncMailboxFolders = (EventCode)4304;
        public static readonly EventCode FailedToSyncData = (EventCode)4305;
        public static readonly EventCode SyncEvents = (EventCode)4306;
        public static readonly EventCode SyncFailed = (EventCode)4307;
        public static readonly EventCode DurableRequestQueueProcessorFailed = (EventCode)4308;
        public static readonly EventCode PushNotificationDisplayed = (EventCode)4309;
        /// <summary>
        /// The group ends at 4310, so a new mailbox code would be 4311.
        /// </summary>
        public static readonly EventCode PushNotificationDisplayFailed = (EventCode)4310;

        // Sign in and accounts
        public static readonly EventCode ValidatingOwaCredentials = (EventCode)4400;
        /// <summary>
        /// Sign in and accounts is the largest group, 4400 to 4417, with eighteen codes.
        /// </summary>
        public static readonly EventCode FailedValidatingOwaCredentials = (EventCode)4401;
        public static readonly EventCode FailedLogin = (EventCode)4402;
        public static readonly EventCode InvalidCredentials = (EventCode)4403;
        public static readonly EventCode TokenExpired = (EventCode)4404;
        public static readonly EventCode FailedGettingCredentials = (EventCode)4405;
        public static readonly EventCode FailedGettingLoginType = (EventCode)4406;
        public static readonly EventCode UsingFederationToken = (EventCode)4407;
        public static readonly EventCode FailedSavingFederationToken = (EventCode)4408;
        public static readonly EventCode NormalLoginMethod = (EventCode)4409;
        public static readonly EventCode UpdatePassword = (EventCode)4410;
        public static readonly EventCode FailedToUpdateEwsPassword = (EventCode)4411;
        public static readonly EventCode UnableToGenerateSecret = (EventCode)4412;
        public static readonly EventCode GeneratingUserEsiCertificate = (EventCode)4413;
        public static readonly EventCode MSALAuthenticationFailed = (EventCode)4414;
        public static readonly EventCode FailedGettingAccountDetails = (EventCode)4415;
        public static readonly EventCode FailedToConnectToServer = (EventCode)4416;
        /// <summary>
        /// Highest sign-in value; 4418 comes next, leaving 82 values before the registration range
        /// begins at 4500.
        /// </summary>
        public static readonly EventCode PostRequestFailed = (EventCode)4417;

        // Account registration
        public static readonly EventCode FailedLoadingAccountRegistrationPolicies = (EventCode)4500;
        /// <summary>
        /// Account registration spans 4500 to 4508, nine codes.
        /// </summary>
        public static readonly EventCode FailedToGetAdditionalInformation = (EventCode)4501;
        public static readonly EventCode GettingAccountCaptcha = (EventCode)4502;
        public static readonly EventCode FailedGettingAccountCaptcha = (EventCode)4503;
        public static readonly EventCode RegisterAccount = (EventCode)4504;
        public static readonly EventCode FailedRegisterAccount = (EventCode)4505;
        public static readonly EventCode FailedToActivateObrabexAccount = (EventCode)4506;
        public static readonly EventCode FailedToGetMobilePolicies = (EventCode)4507;
        /// <summary>
        /// The next registration value is 4509.
        /// </summary>
        public static readonly EventCode FailedToSyncPolicies = (EventCode)4508;

        // Settings
        public static readonly EventCode FailedAppSignOut = (EventCode)4600;
        /// <summary>
        /// Settings holds only 4600 to 4604, five codes.
        /// </summary>
        public static readonly EventCode FailedClearingAppCache = (EventCode)4601;
        public static readonly EventCode FailedToDecryptMigratedPackage = (EventCode)4602;
        public static readonly EventCode FailedToMigrateAccount = (EventCode)4603;
        /// <summary>
        /// The next settings value is 4605.
        /// </summary>
        public static readonly EventCode FailedToDeleteLegacyData = (EventCode)4604;

        // Sent packages
        public static readonly EventCode FailedToRetrievePackages = (EventCode)4700;
        /// <summary>
        /// Sent packages runs from 4700 to 4712, thirteen codes.
        /// </summary>
        public static readonly EventCode FailedToRefreshPackages = (EventCode)4701;
        public static readonly EventCode FailedToChangePackageStatus = (EventCode)4702;
        public static readonly EventCode FailedToChangePackageClassification = (EventCode)4703;
        public static readonly EventCode FailedUpdatingPackageValidRange = (EventCode)4704;
        public static readonly EventCode FailedToChangePackageSubject = (EventCode)4705;
        public static readonly EventCode FailedToGetPackageEvents = (EventCode)4706;
        public static readonly EventCode FailedToUpdateRecipients = (EventCode)4707;
        public static readonly EventCode FailedToApproveAccessRequest = (EventCode)4708;
        public static readonly EventCode FailedToDenyAccessRequest = (EventCode)4709;
        public static readonly EventCode FailedToGetAccessRequests = (EventCode)4710;
        public static readonly EventCode RequestingPackageAccess = (EventCode)4711;
        /// <summary>
        /// Last sent-package value; 4713 is the next free one.
        /// </summary>
        public static readonly EventCode FailedRequestingPackageAccess = (EventCode)4712;

        // Subscriptions
        public static readonly EventCode SfConnectorPostReceiptFailure = (EventCode)4800;
        /// <summary>
        /// Subscriptions run from 4800 to 4805, six codes, and form the last group before the
        /// table's upper bound.
        /// </summary>
        public static readonly EventCode SfConnectorSubStatusFailure = (EventCode)4801;
        public static readonly EventCode SubServiceSubStatusFailure = (EventCode)4802;
        public static readonly EventCode SubServicePurchaseProductFailure = (EventCode)4803;
        public static readonly EventCode FailedToLoadSubscriptionsFromStore = (EventCode)4804;
        /// <summary>
        /// Highest code in the table: a new subscription code would be 4806, and 4899 is the last
        /// number this group can take.
        /// </summary>
        public static readonly EventCode StoreApiCallFailed = (EventCode)4805;
    }
}
