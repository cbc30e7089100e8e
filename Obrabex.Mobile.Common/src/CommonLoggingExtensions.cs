/*
 * Named logging shortcuts, each of which writes one fixed message with its event code from
 * CommonLoggingEventCodes and the given exception through the LogWarning or LogError helpers.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using System;

namespace Obrabex.Mobile.Common
{
    public static class CommonLoggingExtensions
    {
        /// <summary>
        /// Only this helper logs at warning level; the other two go through LogError.
        /// </summary>
        public static void FailedClearingAppStorage(this ILogger logger, Exception ex)
        {
            logger.LogWarning(CommonLoggingEventCodes.FailedClearingAppStorage, ex, "Failed clearing app storage.");
        }

        public static void FailedToSaveAttachment(this ILogger logger, Exception ex)
        {
            logger.LogError(CommonLoggingEventCodes.FailedToSaveAttachment, ex, "Failed to save the attachment to temporary storage.");
        }

        public static void UsingGlobalCatalogServerResult(this ILogger logger, Exception ex)
        {
            logger.LogError(CommonLoggingEventCodes.UsingGlobalCatalogResult, ex, "Changing server according to global catalog response.");
        }
    }
}
