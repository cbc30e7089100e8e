/*
 * Gives each mail-app log event its own named extension method on ILogger, so the event code,
 * severity and message template for that event are fixed in one place. Each method passes its
 * arguments straight to LogInformation, LogWarning, LogDebug or LogError and returns nothing. None
 * of them keeps state, so they can be called in any order. Placeholders such as {0} and {1} are
 * filled by position from the arguments after the template, so argument order must match the
 * template. Where an exception is logged, it goes to the logger ahead of the template, whatever
 * its place in the method's own parameters.
 */
using System;
using System.Net;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common
{
    /// <summary>
    /// Every method here takes its event id from CoreLoggingEventCodes, so a new event needs both a
    /// member there and a method here.
    /// </summary>
    public static class CoreLoggingExtensions
    {
        /// <summary>
        /// Pairs with OpenMessageFailed below; both carry the same message id, so a failure can be
        /// matched to the opening entry that preceded it.
        /// </summary>
        public static void OpeningMessage(this ILogger log, string messageId) =>
            log.LogInformation(CoreLoggingEventCodes.OpenMessageId, "Opening unsecure message messageid:[{0}]", messageId);

        public static void OpenMessageFailed(this ILogger log, Exception ex, string messageId) =>
            log.LogWarning(CoreLoggingEventCodes.OpenMessagFailedId, ex, "Failed to open message messageid:[{0}]", messageId);

        /// <summary>
        /// type is written as given, and nothing here limits it to a fixed set of values.
        /// </summary>
        public static void ReplyToMessage(this ILogger log, string type) =>
            log.LogInformation(CoreLoggingEventCodes.ReplyingToMessageId, "Reply to message type:[{0}]", type);

        public static void ReplyToMessageFailed(this ILogger log, Exception ex, string type) =>
            log.LogWarning(CoreLoggingEventCodes.ReplyMessageFailedId, ex, "Reply to message failed type:[{0}]", type);

        /// <summary>
        /// Shares the OpenAttachmentId code with FailedToOpenAttachment, so filtering by code alone
        /// returns both the attempt and its failure; only the Information versus Warning level
        /// separates them.
        /// </summary>
        public static void OpeningAttachment(this ILogger log, string id, string filename) =>
            log.LogInformation(CoreLoggingEventCodes.OpenAttachmentId, "Opening attachment id:[{0}] filename:[{1}]", id, filename);

        /// <summary>
        /// The exception is the last parameter here, unlike most failure methods in this class, but
        /// it is still handed to LogWarning before the template; a call reads
        /// FailedToOpenAttachment(id, name, ex).
        /// </summary>
        public static void FailedToOpenAttachment(this ILogger log, string id, string filename, Exception ex)
            => log.LogWarning(CoreLoggingEventCodes.OpenAttachmentId, ex, "Failed to open attachment id:[{0}] filename:[{1}]", id, filename);

        /// <summary>
        /// Getting, decrypting and decrypt failure all log the same message id, so one message's
        /// steps can be followed through the log in order.
        /// </summary>
        public static void GettingMessage(this ILogger log, string messageId) =>
            log.LogInformation(CoreLoggingEventCodes.GettingSourceMessage, "Getting source message messageid:[{0}]", messageId);

        public static void DecryptingMessage(this ILogger log, string messageId) =>
            log.LogInformation(CoreLoggingEventCodes.DecryptingMessage, "Decrypting message messageid:[{0}]", messageId);

        /// <summary>
        /// As with FailedToOpenAttachment, the exception comes last in the parameter list but first
        /// in the logger call.
        /// </summary>
        public static void FailedToDecryptMessage(this ILogger log, string messageId, Exception ex) =>
            log.LogWarning(CoreLoggingEventCodes.FailedToDecrypt, ex, "Failed to decrypt message messageid:[{0}]", messageId);

        /// <summary>
        /// The only Debug-level call in this class; the other progress entries log at Information.
        /// The media id arrives as a string here.
        /// </summary>
        public static void GettingPackageKey(this ILogger log, string server, string mediaId) =>
            log.LogDebug(CoreLoggingEventCodes.GettingPackageKey, "Getting package key server:[{0}] mid:[{1}]", server, mediaId);

        public static void SendingMessage(this ILogger log) =>
            log.LogInformation(CoreLoggingEventCodes.SendingMessage, "Sending message");

        public static void SendingMessageFailed(this ILogger log, Exception ex) =>
            log.LogWarning(CoreLoggingEventCodes.SendMessageFailed, ex, "Failed to send message");

        /// <summary>
        /// Logs at Information with no exception, while SendingMessageFailed logs at Warning with
        /// one, so an offline send and a failed send differ by both level and code.
        /// </summary>
        public static void SendingMessageFailedNoConnectivity(this ILogger log) =>
            log.LogInformation(CoreLoggingEventCodes.SendMessageFailedNoConnectivity, "Failed to send message. Device is not online.");

        /// <summary>
        /// Logged at Error, one step above the send failures, with the exception attached and no
        /// message details.
        /// </summary>
        public static void ComposeInitializationFailed(this ILogger log, Exception ex) =>
            log.LogError(CoreLoggingEventCodes.ComposeInitializationFailed, ex, "Initialization of Compose ViewModel failed.");

        public static void FailedToLoadForwardedAttachment(this ILogger log, Exception ex) =>
            log.LogError(CoreLoggingEventCodes.FailedToLoadForwardedAttachment, ex, "Failed to load forwarded attachment.");

        /// <summary>
        /// Deleting and its failure both carry the message id; the failure logs at Error rather
        /// than Warning.
        /// </summary>
        public static void DeletingMessage(this ILogger log, string messageId) =>
            log.LogInformation(CoreLoggingEventCodes.DeletingMessage, "Deleting message. MessageId:[{0}].", messageId);

        public static void DeletingMessageFailed(this ILogger log, Exception ex, string messageId) =>
            log.LogError(CoreLoggingEventCodes.DeletingMessageFailed, ex, "Failed deleting message. MessageId:[{0}].", messageId);

        /// <summary>
        /// Two overloads share this name: one for a single message with its id, and one with only
        /// the folder name for a batch move.
        /// </summary>
        public static void MovingMessage(this ILogger log, string messageId, string folderName) =>
            log.LogInformation(CoreLoggingEventCodes.MoveMessage, "Moving message. MessageId:[{0}], FolderName:[{1}]", messageId, folderName);

        public static void MovingMessage(this ILogger log, string folderName) =>
            log.LogInformation(CoreLoggingEventCodes.MoveMessage, "Moving messages. FolderName:[{0}]", folderName);

        /// <summary>
        /// Uses the same MoveMessage code and nearly the same text as the start entry, so only the
        /// Error level and the attached exception mark this as a failure.
        /// </summary>
        public static void MovingMessageFailed(this ILogger log, Exception ex, string messageId) =>
          log.LogError(CoreLoggingEventCodes.MoveMessage, ex, "Moving message. MessageId:[{0}]", messageId);

        /// <summary>
        /// Batch counterpart of the overload above, with no message id. All four move methods share
        /// one event code.
        /// </summary>
        public static void MovingMessageFailed(this ILogger log, Exception exception) =>
            log.LogError(CoreLoggingEventCodes.MoveMessage, exception, "Moving messages.");

        /// <summary>
        /// Pairs with FailedValidatingOwaCredentials, which carries the same user and server, so an
        /// attempt and its failure can be matched.
        /// </summary>
        public static void ValidatingOwaCredentials(this ILogger logger, string user, string owaServer) =>
            logger.LogInformation(CoreLoggingEventCodes.ValidatingOwaCredentials, "Validating user OWA credentials. User:[{0}]. OwaServer:[{1}].", user, owaServer);

        public static void FailedValidatingOwaCredentials(this ILogger logger, Exception ex, string user, string owaServer) =>
            logger.LogWarning(CoreLoggingEventCodes.FailedValidatingOwaCredentials, ex, "Failed validating user OWA credentials. User:[{0}]. OwaServer:[{1}].", user, owaServer);

        public static void FailedLogin(this ILogger logger, Exception ex) =>
            logger.LogWarning(CoreLoggingEventCodes.FailedLogin, ex, "Failed to log in to the mailbox.");

        public static void FailedChangingMessageClassification(this ILogger logger, Exception ex) =>
          logger.LogError(CoreLoggingEventCodes.FailedChangingMessageClassification, ex, "Failed loading classifications from ESI.");
        /// <summary>
        /// Follows the same offline pattern as SendingMessageFailedNoConnectivity: Information
        /// level, no exception.
        /// </summary>
        public static void ChangeClassificationFailedNoConnectivity(this ILogger logger) =>
            logger.LogInformation(CoreLoggingEventCodes.ChangeClassificationFailedNoConnectivity, "Failed changing message classification. Device not online.");

        public static void GeneratingUserEsiCertificate(this ILogger logger, string username, string esiServer) =>
          logger.LogInformation(CoreLoggingEventCodes.GeneratingUserEsiCertificate, "Generating device certificate for user. User:[{0}]. EsiServer:[{1}].", username, esiServer);

        public static void FailedRefreshingFolder(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedRefreshingFolder, ex, "Failed to refresh mailbox folder.");

        public static void FailedAttachingFileToMessage(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedAttachingFileToMessage, ex, "Failed attaching file to message.");

        /// <summary>
        /// Logged at Information although it reports a failed request. The status enum and reason
        /// phrase are passed as they are, so a 404 reaches the logger as HttpStatusCode.NotFound
        /// together with the server's phrase.
        /// </summary>
        public static void PostRequestFailed(this ILogger logger, HttpStatusCode statusCode, string reasonPhrase) =>
            logger.LogInformation(CoreLoggingEventCodes.PostRequestFailed, "Soap request failed. StatusCode:[{0}]. ReasonPhrase:[{1}]", statusCode, reasonPhrase);

        public static void FailedAppSignOut(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedAppSignOut, ex, "App signout failed.");

        public static void FailedClearingAppCache(this ILogger logger, Exception ex) =>
            logger.LogWarning(CoreLoggingEventCodes.FailedClearingAppCache, ex, "Failed clearing app cache.");

        /// <summary>
        /// Warning rather than Error, with only the exception logged and no user or server.
        /// </summary>
        public static void FailedToUpdateEwsPassword(this ILogger logger, Exception ex) =>
            logger.LogWarning(CoreLoggingEventCodes.FailedToUpdateEwsPassword, ex, "Failed to update EWS credentials.");

        public static void FailedToDecryptMigratedPackage(this ILogger logger, Exception ex) =>
            logger.LogWarning(CoreLoggingEventCodes.FailedToDecryptMigratedPackage, ex, "Failed to decrypt the package during account migration.");

        public static void FailedToMigrateAccount(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedToMigrateAccount, ex, "Failed to migrate the recently opened items.");

        /// <summary>
        /// Takes the package media id as a Guid; GettingPackageKey and FailedToGetPacakgeEvents
        /// take it as a string.
        /// </summary>
        public static void FailedToChangePackageStatus(this ILogger logger, Exception ex, Guid mediaId) =>
            logger.LogError(CoreLoggingEventCodes.FailedToChangePackageStatus, ex, "Failed to change the package status. MediaId:[{0}].", mediaId);

        /// <summary>
        /// Reads Id from both classifications while building the call, so both must be non-null.
        /// Otherwise this method itself throws NullReferenceException and the original exception is
        /// never logged.
        /// </summary>
        public static void FailedToChangePackageClassification(this ILogger logger, Exception ex, Guid mediaID, Classification oldClassification, Classification newClassification) =>
            logger.LogError(CoreLoggingEventCodes.FailedToChangePackageClassification, ex, "Failed to change the package classification. MediaId:[{0}], Current Classification ID:[{1}], Desired Classification ID:[{2}]", mediaID, oldClassification.Id, newClassification.Id);

        public static void FailedUpdatingPackageValidRange(this ILogger logger, Exception ex, Guid mediaID) =>
            logger.LogError(CoreLoggingEventCodes.FailedUpdatingPackageValidRange, ex, "Failed to change the package's valid from datetime. MediaId:[{0}]", mediaID);

        public static void FailedToChangePackageSubject(this ILogger logger, Exception ex, Guid mediaID) =>
                logger.LogError(CoreLoggingEventCodes.FailedToChangePackageSubject, ex, "Failed to change the package's subject. MediaId:[{0}]", mediaID);

        /// <summary>
        /// Here mediaId is a string, unlike the Guid taken by the neighbouring package methods, so
        /// callers holding a Guid must convert it first.
        /// </summary>
        public static void FailedToGetPacakgeEvents(this ILogger logger, Exception ex, string mediaId) =>
            logger.LogError(CoreLoggingEventCodes.FailedToGetPackageEvents, ex, "Failed to get the event logs for chosen package. MediaId:[{0}]", mediaId);

        public static void FailedToUpdateRecipients(this ILogger logger, Exception ex, Guid mediaId) =>
            logger.LogError(CoreLoggingEventCodes.FailedToUpdateRecipients, ex, "Failed to update package's recipeints. MediaId:[{0}]", mediaId);

        /// <summary>
        /// Approval failures are keyed by email address, while the deny and get methods below are
        /// keyed by the access request Guid.
        /// </summary>
        public static void FailedToApproveAccessRequest(this ILogger logger, Exception ex, string emailAddress) =>
            logger.LogError(CoreLoggingEventCodes.FailedToApproveAccessRequest, ex, "Failed to approve access. EmailAddress:[{0}]", emailAddress);

        public static void FailedToDenyAccessRequest(this ILogger logger, Exception ex, Guid accessRequestId) =>
           logger.LogError(CoreLoggingEventCodes.FailedToDenyAccessRequest, ex, "Failed to deny access. AccessRequestId:[{0}]", accessRequestId);

        /// <summary>
        /// Takes a single request id, so a failure to fetch several requests records only the one
        /// id it is given.
        /// </summary>
        public static void FailedToGetAccessRequests(this ILogger logger, Exception ex, Guid accessRequestId) =>
            logger.LogError(CoreLoggingEventCodes.FailedToGetAccessRequests, ex, "Failed to get access requests. AccessRequestId:[{0}]", accessRequestId);

        public static void MSALAuthenticationFailed(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.MSALAuthenticationFailed, ex, "Failed processing MSAL authenticaiton request.");

        public static void FailedLoadingAccountRegistrationPolicies(this ILogger logger, Exception ex) =>
           logger.LogError(CoreLoggingEventCodes.FailedLoadingAccountRegistrationPolicies, ex, "Failed loading account registration policies.");

        public static void FailedToGetAdditionalInformation(this ILogger logger, Exception ex) =>
           logger.LogError(CoreLoggingEventCodes.FailedToGetAdditionalInformation, ex, "Failed To get additional information.");

        /// <summary>
        /// Getting the captcha and registering both log the email, so a signup can be traced from
        /// captcha to account creation.
        /// </summary>
        public static void GettingAccountCaptcha(this ILogger logger, string email) =>
            logger.LogInformation(CoreLoggingEventCodes.GettingAccountCaptcha, "Getting signup captcha for user. Email:[{0}]", email);

        public static void FailedGettingAccountCaptcha(this ILogger logger, Exception ex, string email) =>
            logger.LogError(CoreLoggingEventCodes.FailedGettingAccountCaptcha, ex, "Failed getting signup captcha for user. Email:[{0}]", email);

        public static void RegisterAccount(this ILogger logger, string email) =>
            logger.LogInformation(CoreLoggingEventCodes.RegisterAccount, "Creating account. Email:[{0}]", email);

        /// <summary>
        /// Unlike the other failures in this group, this logs at Information and takes no
        /// exception, so only the email records which registration failed.
        /// </summary>
        public static void FailedRegisteringAccount(this ILogger logger, string email) =>
            logger.LogInformation(CoreLoggingEventCodes.FailedRegisterAccount, "Failed to create account. Email:[{0}]", email);

        public static void FailedToActivateObrabexAccount(this ILogger logger, Exception ex, string email) =>
            logger.LogError(CoreLoggingEventCodes.FailedToActivateObrabexAccount, ex, "Failed to activate Obrabex account. Email:[{0}]", email);

        /// <summary>
        /// The email is the only context logged for a policy fetch failure.
        /// </summary>
        public static void FailedToGetMobilePolicies(this ILogger logger, Exception ex, string email) =>
            logger.LogError(CoreLoggingEventCodes.FailedToGetMobilePolicies, ex, "Failed to get the mobile policies. Email:[{0}]", email);

        public static void FailedToDeleteLegacyData(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedToDeleteLegacyData, ex, "Failed to delete legacy data");

        /// <summary>
        /// Logs the mailbox name at Warning, so account-detail failures are kept apart from the
        /// Error-level login and connection failures.
        /// </summary>
        public static void FailedGettingAccountDetails(this ILogger logger, Exception ex, string mailbox) =>
            logger.LogWarning(CoreLoggingEventCodes.FailedGettingAccountDetails, ex, "Failed getting mailbox account details. Mailbox:[{0}].", mailbox);

        /// <summary>
        /// Logged at Warning with the message id, one level below FailedOpeningMessage, which logs
        /// at Error without an id.
        /// </summary>
        public static void FailedMarkingAsRead(this ILogger logger, Exception ex, string messageId) =>
            logger.LogWarning(CoreLoggingEventCodes.FailedMarkingMessageAsRead, ex, "Failed to mark email as read. MessageId:[{0}]", messageId);

        public static void FailedOpeningMessage(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedOpeningMessage, ex, "Failed to open message.");

        public static void FailedToConnectToServer(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedToConnectToServer, ex, "Failed to connect the server");

        public static void FailedToRetrieveSentPackages(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedToRetrievePackages, ex, "Failed to retrieve sent packages");

        /// <summary>
        /// Information with no exception, while FailedToRetrieveSentPackages logs at Error with
        /// one; the two use different event codes.
        /// </summary>
        public static void FailedToRefreshSentPackages(this ILogger logger) =>
            logger.LogInformation(CoreLoggingEventCodes.FailedToRefreshPackages, "Failed to refresh sent packages");

        /// <summary>
        /// Records a fallback to username and password sign-in, not an error, so it has no
        /// exception and logs at Information.
        /// </summary>
        public static void UsingNormalLoginMethod(this ILogger logger) =>
            logger.LogInformation(CoreLoggingEventCodes.NormalLoginMethod, "Cannot use WSFed login. Using username and password combo method.");

        /// <summary>
        /// Each of the four subscription and connector methods from here logs at Error with only
        /// the exception, no user or product details.
        /// </summary>
        public static void SalesforceConnectorFailedToPostReceipt(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.SfConnectorPostReceiptFailure, ex, "Failed to post receipt data to Salesforce connector");
        
        public static void SalesforceConnectorFailedToGetSubscriptionStatus(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.SfConnectorSubStatusFailure, ex, "Failed to get user subscription status from the Salesforce connector");
        
        public static void SubscriptionServiceFetchSubscriptionFailed(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.SubServiceSubStatusFailure, ex, "Failed to get user subscription status in the subscription service");
        
        public static void SubscriptionServicePurchaseProductFailed(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.SubServicePurchaseProductFailure, ex, "Failed to complete product purchase in the subscription service");

        /// <summary>
        /// The store-loading and store-call failures log only the exception at Error, under
        /// separate event codes.
        /// </summary>
        public static void FailedToLoadSubscriptionsFromTheStore(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.FailedToLoadSubscriptionsFromStore, ex, "Failed to load subscriptions from the store");

        public static void FailedMakingStoreApiCall(this ILogger logger, Exception ex) =>
            logger.LogError(CoreLoggingEventCodes.StoreApiCallFailed, ex, "Failed when invoking the store API");
    }
}
