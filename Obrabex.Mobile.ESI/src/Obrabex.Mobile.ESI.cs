/*
 * Holds the key of an encrypted package with the package id, and supplies the logging helpers and
 * numeric event codes the ESI code logs with. PackedKeyInfo owns its Secret: GetKeyData reads the
 * key bytes from a disposable copy, and Dispose releases the stored key. Each EsiLoggerExtensions
 * method passes a fixed message template, its arguments and one LogEventCodes value to ILogger at
 * a fixed level, so callers log an event by name alone. The codes fall in numbered blocks, such as
 * 2000-2004 for connection and sync, 2050-2053 for token failures and 2100-2102 for decryption.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using System;

namespace Obrabex.Mobile.ESI
{
    /// <summary>
    /// Pairs a package id with the Secret holding that package's key; disposing the instance
    /// disposes the key.
    /// </summary>
    public class PackedKeyInfo :
        IDisposable
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="PackedKeyInfo"/> class.
        /// </summary>
        /// <param name="id">The id of the related package.</param>
        /// <param name="key">The key of the package.</param>
        public PackedKeyInfo(string id, Obrabex.Common.Crypto.Secret key)
        {
            // Both values are stored as given, with no null check; dispose skips a null Key, but
            // GetKeyData calls Copy on Key and so needs it set.
            Id = id;
            Key = key;
        }

        /// <summary>
        /// Read-only; only the constructor sets it.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Owned by this instance and disposed by Dispose, so after Dispose the key can no longer
        /// be read through GetKeyData.
        /// </summary>
        public Obrabex.Common.Crypto.Secret Key { get; }

        /// <summary>
        /// Gets the key material.
        /// </summary>
        /// <returns>
        /// A byte array containing the key material.
        /// </returns>
        public byte[] GetKeyData()
        {
            // The using block disposes the copy when the method returns, and also when Unprotect
            // or ToArray throws.
            using (Obrabex.Common.Crypto.Secret copy = this.Key.Copy())
            {
                // Only the copy is unprotected, so the Secret held in Key is left as it was and
                // the call can be repeated.
                copy.Unprotect();

                // Runs inside the using block, so the bytes are read before the copy is disposed.
                return copy.ToArray();
            }
        }

        public void Dispose()
        {
            // Passes true, so the key is released on this explicit call.
            this.dispose(true);
        }

        /// <summary>
        /// Nothing is released when disposing is false or Key is null; only the disposing path
        /// touches the key.
        /// </summary>
        private void dispose(bool disposing)
        {
            if (disposing && (this.Key != null))
            {
                this.Key.Dispose();

                // Sits inside the key check, so it is skipped when Key is null.
                GC.SuppressFinalize(this);
            }
        }
    }
}

namespace Obrabex.Mobile.ESI
{
    /// <summary>
    /// Each helper fixes the log level, event code and message text for one event, so the level and
    /// code for an event are chosen here rather than at the call site.
    /// </summary>
    internal static class EsiLoggerExtensions
    {
        /// <summary>
        /// The message id fills the {0} placeholder and is logged at Information level with code
        /// 2100.
        /// </summary>
        public static void DecrypingMessage(this ILogger log, string messageId) =>
            log.LogInformation(LogEventCodes.DecryptingMessage, "Decrypting email message messageid:[{0}]", messageId);

        /// <summary>
        /// Logged at Debug level only, with code 2101.
        /// </summary>
        public static void DecryptionNoSwitchPackage(this ILogger log) =>
            log.LogDebug(LogEventCodes.DecryptionNoPackageId, "Failed to find a switch package");

        public static void FoundEncryptedPackage(this ILogger log, string filename) =>
            log.LogDebug(LogEventCodes.FoundPackage, "Found encrypted package name:[{0}]", filename);

        /// <summary>
        /// The server comes first and fills {0}, the user name fills {1}.
        /// </summary>
        public static void CreateEsiConnection(this ILogger log, string server, string username) =>
            log.LogDebug(LogEventCodes.CreateEsiConnection, "Creating connection to ESI server:[{0}] username:[{1}]", server, username);

        public static void EsiSync(this ILogger log, DateTime lastSync) =>
            log.LogInformation(LogEventCodes.EsiSyncId, "Performing synchronisation with ESI server lastSync:[{0}]", lastSync);

        /// <summary>
        /// The exception is passed to the logger, and the level is Warning rather than Error.
        /// </summary>
        public static void EsiSyncFailed(this ILogger log, Exception ex) =>
            log.LogWarning(LogEventCodes.EsiSyncFailedId, ex, "Failed to synchronise with ESI server");

        public static void PreparingMessage(this ILogger log, string classificationId) =>
            log.LogDebug(LogEventCodes.PrepareMessageId, "Preparing message for sending classificationId:[{0}]", classificationId);

        public static void GettingActiveDemElement(this ILogger log) =>
            log.LogDebug(LogEventCodes.GetActiveDemId, "Getting active DEM element");

        /// <summary>
        /// Debug level with code 2202; the text records that the message goes out in clear text
        /// when no DEM element is found.
        /// </summary>
        public static void FailedToFindDem(this ILogger log) =>
            log.LogDebug(LogEventCodes.FailedToFindDemId, "DEM Selection failed to return an EmailBody Type sending in clear text");

        /// <summary>
        /// Shares code 2203 with RegisterPackageWithId, so the code alone does not show whether a
        /// key id was given; only the text does.
        /// </summary>
        public static void RegisterPackage(this ILogger log, string mediaId) =>
            log.LogInformation(LogEventCodes.RegisterPackageId, "Registering package with ESI mediaId:[{0}]", mediaId);

        /// <summary>
        /// The key id fills {0} and the media id fills {1}.
        /// </summary>
        public static void RegisterPackageWithId(this ILogger log, string keyId, string mediaId) =>
            log.LogInformation(LogEventCodes.RegisterPackageId, "Registering package with ESI using KeyId KeyId:[{0}] mediaId:[{1}]", keyId, mediaId);

        public static void RegisterPackageFailed(this ILogger log, Exception ex) =>
            log.LogWarning(LogEventCodes.RegisterPackageFailedId, ex, "Registering package with ESI");

        /// <summary>
        /// The four token failures use codes 2050 to 2053 at Error level, each with the exception,
        /// the server and the UPN.
        /// </summary>
        public static void FailedToCreateRefreshToken(this ILogger log, Exception ex, string server, string upn) =>
            log.LogError(LogEventCodes.FailedToCreateRefreshToken, ex, "Failed to create ESI refresh token. Server:[{0}], Upn:[{1}]",server,upn);

        public static void FailedToGetRefreshToken(this ILogger log, Exception ex, string server, string upn) =>
            log.LogError(LogEventCodes.FailedToGetRefreshToken, ex, "Failed to get ESI refresh token. Server:[{0}], Upn:[{1}]", server, upn);

        public static void FailedToLogoutRefreshToken(this ILogger log, Exception ex, string server, string upn) =>
            log.LogError(LogEventCodes.FailedToLogoutRefreshToken, ex, "Failed to logout the refresh token. Server:[{0}], Upn:[{1}]", server, upn);

        public static void FailedToGetSessionToken(this ILogger log, Exception ex, string server, string upn) =>
            log.LogError(LogEventCodes.FailedToGetSessionToken, ex, "Failed to get new session token. Server:[{0}], Upn:[{1}]", server, upn);

        public static void GettingEsiPasswordPolicy(this ILogger log) =>
            log.LogInformation(LogEventCodes.GettingEsiPasswordPolicy, "Loading password policy from ESI Server.");

        public static void FailedLoadingEsiPasswordPolicy(this ILogger log, Exception ex) =>
            log.LogError(LogEventCodes.FailedLoadingEsiPasswordPolicy, ex, "Failed loading password policy from ESI Server.");

        public static void GettingEsiCaptcha(this ILogger log, string upn) =>
            log.LogInformation(LogEventCodes.GettingEsiCaptcha, "Loading captcha for account registration. Upn:[{0}].", upn);

        public static void FailedLoadingEsiCaptcha(this ILogger log, Exception ex, string upn) =>
            log.LogError(LogEventCodes.FailedLoadingEsiCaptcha, ex, "Failed loading captcha from ESI server. Upn:[{0}].",upn);

        public static void GettingAdditionalRegistrationInformation(this ILogger log, string upn) =>
            log.LogInformation(LogEventCodes.GettingAdditionalRegistrationInformation, "Loading additional registration information. Upn:[{0}].", upn);

        public static void FailedLoadingAdditionalRegistrationInformation(this ILogger log, Exception ex, string upn) =>
            log.LogError(LogEventCodes.FailedLoadingAdditionalRegistrationInformation, ex, "Failed loading additional registration information. Upn:[{0}].", upn);

        public static void RegisteringNewUserAccount(this ILogger log, string upn) =>
            log.LogInformation(LogEventCodes.RegisteringNewUserAccount, "Registering new user account. Upn:[{0}].", upn);

        public static void FailedRegisteringNewUserAccount(this ILogger log, Exception ex, string upn) =>
            log.LogError(LogEventCodes.FailedRegisteringNewUserAccount, ex, "Failed registering new user account. Upn:[{0}].", upn);

        /// <summary>
        /// Takes no UPN, unlike the other registration events.
        /// </summary>
        public static void ActivatingNewUserAccount(this ILogger log) =>
            log.LogInformation(LogEventCodes.ActivatingNewUserAccount, "Activating new user account.");

        public static void FailedActivatingNewUserAccount(this ILogger log, Exception ex) =>
            log.LogError(LogEventCodes.FailedActivatingNewUserAccount, ex, "Failed activating new user account. ");

        public static void GettingMobilePolicy(this ILogger log, string upn) =>
            log.LogInformation(LogEventCodes.GettingMobilePolicy, "Getting mobile policy for the user. Upn:[{0}].", upn);

        /// <summary>
        /// Its text matches GettingMobilePolicy; the Error level, the exception and code 2041 tell
        /// the two apart.
        /// </summary>
        public static void FailedGettingMobilePolicy(this ILogger log, Exception ex, string upn) =>
            log.LogError(LogEventCodes.FailedGettingMobilePolicy, ex, "Getting mobile policy for the user. Upn:[{0}].", upn);

        /// <summary>
        /// Warning level with code 2500.
        /// </summary>
        public static void EsiTicketFailed(this ILogger log, Exception ex) =>
            log.LogWarning(LogEventCodes.EsiTicketFailedId, ex, "Failed to get ticket fron ESI server");
    }
}

namespace Obrabex.Mobile.ESI
{
    /// <summary>
    /// Numeric codes attached to the log entries above; each name maps to one number, and the
    /// blocks go by area, e.g. 2000s for connection, 2100s for decryption, 2200s for sending.
    /// </summary>
    internal static class LogEventCodes
    {
        /// <summary>
        /// Block 2000-2004 covers connection, sync, package download and session token.
        /// </summary>
        public static EventCode CreateEsiConnection = (EventCode)2000;
        public static EventCode EsiSyncId = (EventCode)2001;
        public static EventCode EsiSyncFailedId = (EventCode)2002;
        public static EventCode DownloadPackage = (EventCode)2003;
        public static EventCode GetSessionToken = (EventCode)2004;

        /// <summary>
        /// Block 2050-2053 holds the token failures logged at Error level.
        /// </summary>
        public static EventCode FailedToCreateRefreshToken = (EventCode)2050;
        public static EventCode FailedToGetRefreshToken = (EventCode)2051;
        public static EventCode FailedToLogoutRefreshToken = (EventCode)2052;
        public static EventCode FailedToGetSessionToken = (EventCode)2053;

        /// <summary>
        /// Block 2100-2102 covers decryption of received messages.
        /// </summary>
        public static EventCode DecryptingMessage = (EventCode)2100;
        public static EventCode DecryptionNoPackageId = (EventCode)2101;
        public static EventCode FoundPackage = (EventCode)2102;

        /// <summary>
        /// Block 2200-2206 covers preparing and registering outgoing packages and session info.
        /// </summary>
        public static EventCode PrepareMessageId = (EventCode)2200;
        public static EventCode GetActiveDemId = (EventCode)2201;
        public static EventCode FailedToFindDemId = (EventCode)2202;
        public static EventCode RegisterPackageId = (EventCode)2203;
        public static EventCode RegisterPackageFailedId = (EventCode)2204;
        public static EventCode FailedToSaveSessionInfo = (EventCode)2205;
        public static EventCode FailedToReadSessionInfo = (EventCode)2206;

        /// <summary>
        /// 2300 marks the start of loading the password policy and 2301 its failure.
        /// </summary>
        public static EventCode GettingEsiPasswordPolicy = (EventCode)2300;
        public static EventCode FailedLoadingEsiPasswordPolicy = (EventCode)2301;

        /// <summary>
        /// Registration and mobile policy events use 2032-2041, between the 2004 and 2050 blocks;
        /// each pair uses an even number for the start and the next odd number for its failure,
        /// e.g. 2036 and 2037.
        /// </summary>
        public static EventCode GettingEsiCaptcha = (EventCode)2032;
        public static EventCode FailedLoadingEsiCaptcha = (EventCode)2033;

        public static EventCode GettingAdditionalRegistrationInformation = (EventCode)2034;
        public static EventCode FailedLoadingAdditionalRegistrationInformation = (EventCode)2035;

        public static EventCode RegisteringNewUserAccount = (EventCode)2036;
        public static EventCode FailedRegisteringNewUserAccount = (EventCode)2037;

        public static EventCode ActivatingNewUserAccount = (EventCode)2038;
        public static EventCode FailedActivatingNewUserAccount = (EventCode)2039;

        public static EventCode GettingMobilePolicy = (EventCode)2040;
        public static EventCode FailedGettingMobilePolicy = (EventCode)2041;

        /// <summary>
        /// 2400 is kept apart from the 2100 decryption block.
        /// </summary>
        public static EventCode DecryptingPackage = (EventCode)2400;

        /// <summary>
        /// 2500 is the code EsiTicketFailed logs with.
        /// </summary>
        public static EventCode EsiTicketFailedId = (EventCode)2500;
    }
}
