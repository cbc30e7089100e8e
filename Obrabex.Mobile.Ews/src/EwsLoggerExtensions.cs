/*
 * Wraps each logging event in a one-line ILogger extension method that fixes the EventCodes value,
 * the severity and the message template, so callers pass only the changing values. Starts of
 * searches, draft saves, deletes, moves and credential checks log at Information. Folder and
 * contact failures log at Warning, and failures of drafts, deletes, moves and credential checks
 * log at Error. Templates use {0}-style placeholders filled in argument order.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common;
using System;

namespace Obrabex.Mobile.Ews
{
    internal static class EwsLoggerExtensions
    {
        /// <summary>
        /// GetFolders is the only method here that logs at Debug level.
        /// </summary>
        public static void GetFolders(this ILogger log)
            => log.LogDebug(EventCodes.GetFolders, "Getting mailbox folders");

        public static void GetFoldersFailed(this ILogger log, Exception ex)
            => log.LogWarning(EventCodes.GetFoldersFailed, ex, "Failed to get mailbox folders");

        public static void SearchContacts(this ILogger log, string filter)
           => log.LogInformation(EventCodes.SearchContacts, "Searching for contact filter:[{0}]", filter);

        public static void SearchContactsFailed(this ILogger log, Exception ex)
            => log.LogWarning(EventCodes.SearchContactsFailed, ex, "Error search contacts");

        public static void SavingMessageToDrafts(this ILogger log, string messageId)
          => log.LogInformation(EventCodes.SavingMessageToDrafts, "Saving message to drafts. MessageId:[{0}].", messageId);

        /// <summary>
        /// Failure methods take the exception first, then the same identifying values as the
        /// matching start method, so the two entries can be paired by MessageId.
        /// </summary>
        public static void SavingMessageToDraftsFailed(this ILogger log, Exception ex, string messageId)
            => log.LogError(EventCodes.SavingMessageToDraftsFailed, ex, "Failed saving message to drafts. MessageId:[{0}].", messageId);

        public static void DeletingMessage(this ILogger log, string messageId, string deleteMode)
            => log.LogInformation(EventCodes.DeletingMessage, "Deleting message. MessageId:[{0}]. DeleteMode:[{1}].", messageId, deleteMode);

        public static void DeletingMessageFailed(this ILogger log, Exception ex, string messageId, string deleteMode)
            => log.LogError(EventCodes.DeletingMessageFailed, ex, "Failed deleting message. MessageId:[{0}]. DeleteMode:[{1}].", messageId, deleteMode);

        public static void MovingMessage(this ILogger log, string messageId, string folderName)
           => log.LogInformation(EventCodes.MovingMessage, "Moving message. MessageId:[{0}], FolderName:[{1}]", messageId, folderName);

        /// <summary>
        /// The text matches MovingMessage word for word, so in the log the two are told apart only
        /// by the event code, the Error level and the attached exception.
        /// </summary>
        public static void MovingMessageFailed(this ILogger log, Exception ex, string messageId, string folderName)
            => log.LogError(EventCodes.MovingMessageFailed, ex, "Moving message. MessageId:[{0}], FolderName:[{1}]", messageId, folderName);

        public static void ValidatingUserCredentials(this ILogger log, string server, string username, string domain)
            => log.LogInformation(EventCodes.ValidatingUserCredentials, "Validating user credentials. Server:[{0}]. Username:[{1}]. Domain:[{2}].", server, username, domain);

        /// <summary>
        /// As with moving, the template repeats the ValidatingUserCredentials text, and only code
        /// 5013, the Error level and the exception mark this entry as a failure.
        /// </summary>
        public static void FailedValidatingUserCredentials(this ILogger log, Exception ex, string server, string username, string domain)
            => log.LogError(EventCodes.FailedValidatingUserCredentials, ex, "Validating user credentials. Server:[{0}]. Username:[{1}]. Domain:[{2}].", server, username, domain);
    }
}
