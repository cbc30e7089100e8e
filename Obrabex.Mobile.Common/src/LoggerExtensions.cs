/*
 * Level-specific wrappers over ILogger.Log that fill in the level, the optional exception and a
 * boolean flag, so callers pass only an event code, a message and format arguments.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using System;

namespace Obrabex.Mobile.Common
{
    public static class LoggerExtensions
    {
        public static void LogInformation(this ILogger logger, EventCode code, string message,
            params object[] args)
        {
            logger.Log(LogEventLevel.Information, code, message, null, false, args);
        }

        /// <summary>
        /// When no arguments follow the message, C# picks this non-params overload, so Log receives
        /// Array.Empty instead of a params array.
        /// </summary>
        public static void LogInformation(this ILogger logger, EventCode code, string message)
        {
            logger.Log(LogEventLevel.Information, code, message, null, false, Array.Empty<object>());
        }

        public static void LogWarning(this ILogger logger, EventCode code, Exception ex, string message,
            params object[] args)
        {
            logger.Log(LogEventLevel.Warning, code, message, ex, false, args);
        }

        public static void LogError(this ILogger logger, EventCode code, Exception ex, string message,
            params object[] args)
        {
            // Only LogError passes true as the fifth argument; every other wrapper passes false.
            logger.Log(LogEventLevel.Error, code, message, ex, true, args);
        }

        public static void LogDebug(this ILogger logger, EventCode code, string message,
            params object[] args)
        {
            logger.Log(LogEventLevel.Debug, code, message, null, false, args);
        }

        public static void LogDebug(this ILogger logger, EventCode code, string message)
        {
            // Unlike the matching LogInformation overload, this one passes null rather than an
            // empty array as the arguments.
            logger.Log(LogEventLevel.Debug, code, message, null, false, null);
        }
    }
}
