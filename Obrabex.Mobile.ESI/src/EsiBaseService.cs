/*
 * Holds the device, credential, settings, token and logging services shared by the ESI services,
 * and supplies token-authenticated connections and periodic policy synchronization.
 * CreateConnection reads encrypted credentials, gets a session token from the token cache and
 * opens a ServiceConnection with it. getConnectionOptions builds the client identification that
 * each connection sends. Synchronize refreshes the SessionInfo cache in device storage when a
 * refresh is due and derives SDX_ENCRYPTED_ONLY from the credentials policy. Callers such as
 * GetMobilePolicy therefore run it before reading cached policies.
 */
using System;
using System.Threading.Tasks;
using System.Security.Authentication;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Common.Crypto;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.ESI
{
    public class EsiBaseService 
    {
        /// <summary>
        /// Set once by the constructor and read by subclasses in this assembly.
        /// </summary>
        internal IDeviceStorage DeviceStorage;
        internal ICredentialStore CredentialStore;
        internal IDeviceSettings DeviceSettings;
        internal ITokenCache TokenCache;
        internal ILogger Logger;

        public EsiBaseService(IDeviceStorage deviceStorage, ICredentialStore credentialStore, IDeviceSettings deviceSettings, ITokenCache tokenCache, ILogger logger)
        {
            DeviceStorage = deviceStorage;
            CredentialStore = credentialStore;
            DeviceSettings = deviceSettings;
            TokenCache = tokenCache;
            Logger = logger;
        }

        internal async Task<ServiceConnection> CreateConnection()
        {
            var credentials = await CredentialStore.GetCredentials(CredentialType.Encrypted);
            var options = getConnectionOptions(DeviceSettings);

            Logger.CreateEsiConnection(credentials.Server, credentials.Email);

            using (var token = await TokenCache.GetSessionToken(credentials, options))
            {
                // The user name is null because the session token carries the identity.
                return new ServiceConnection(credentials.Server, null, token, options);
            }
        }

        public static ServiceConnectionOptions getConnectionOptions(IDeviceSettings deviceSettings)
        {
            var options = Utilities.GetDefaultServiceConnectionOptions(deviceSettings.GetDeviceOS());
            // The literal "{build}" as client version is replaced by "6.0.0"; any other value is
            // sent as is.
            var clientVersion = string.Equals(deviceSettings.GetClientVersion(), "{build}") ? "6.0.0" : deviceSettings.GetClientVersion();
            options.ClientInfo.Cookie = deviceSettings.GetDeviceId();
            options.ClientInfo.ClientVersion = clientVersion;
            // Produces a string such as "MailboxType=X;MailboxMode=Y" from the device settings.
            options.ClientInfo.Capabilities = $"MailboxType={deviceSettings.GetMailboxType()};" +
                                              $"MailboxMode={deviceSettings.GetMailboxMode()}";
            return options;
        }

        internal async Task Synchronize(bool force = false)
        {
            var deviceStorage = DeviceStorage;

            var sessionInfo = await SessionInfo.GetCached(deviceStorage, Logger);

            // With no cached session both times become DateTime.MinValue, so nextSync is already
            // past and a sync runs.
            DateTime lastSync = sessionInfo?.LastSyncUtc ?? DateTime.MinValue;
            DateTime nextSync = sessionInfo?.NextSyncUtc ?? DateTime.MinValue;

            // A forced call runs only if more than 5 seconds passed since the last sync, while any
            // call runs once nextSync is reached. Example: forced 3 seconds after a sync with
            // nextSync an hour away, nothing happens.
            if ((force && ((DateTime.UtcNow > (lastSync + TimeSpan.FromSeconds(5)))) || (nextSync <= DateTime.UtcNow)))
            {
                try
                {
                    using (var sc = await this.CreateConnection())
                    {
                        var update = await sc.SynchronizeAsync(null);

                        // The interval is taken between two server timestamps and added to the
                        // local clock, so clock skew does not matter. Example: server stamp 10:00,
                        // refresh at 10:30, next sync is local now plus 30 minutes.
                        var refreshAfter = update.RefreshAfterUtc - update.TimeStampUtc;

                        SessionInfo.SetCached(new SessionInfo
                        {
                            AccountInfo = update.AccountInformation,
                            Policies = new PolicyCache(update.NewPolicies),
                            NextSyncUtc = DateTime.UtcNow.Add(refreshAfter),
                            LastSyncUtc = DateTime.UtcNow
                        },
                        deviceStorage,
                        Logger);

                        // Policies are read back from the cache just written, not from the update
                        // object.
                        var credentialsPolicy = (await SessionInfo.GetCached(deviceStorage, Logger)).
                                                    Policies.FindAndDecode<SdxCredentialsPolicy>();
                        var mobileOptions = credentialsPolicy.MobileOptions;

                        // Only MobileApplicationMode.All clears SDX_ENCRYPTED_ONLY; any other mode
                        // or missing options sets it.
                        if (mobileOptions?.ApplicationMode == MobileApplicationMode.All)
                        {
                            await DeviceSettings.SetValueAsBool("SDX_ENCRYPTED_ONLY", false);
                        }
                        else
                        {
                            await DeviceSettings.SetValueAsBool("SDX_ENCRYPTED_ONLY", true);
                        }
                    }
                }
                catch (AuthenticationException authEx)
                {
                    // A TokenInvalid fault becomes TokenExpiredException; since it is thrown from
                    // a catch clause, the sibling catches below do not handle it.
                    if (authEx.InnerException is ConnectionPointException connectionEx && connectionEx.CPFaultCode == CPFaultCode.Authentication && connectionEx.CPFaultSubCode == CPFaultSubCode.TokenInvalid)
                        throw new TokenExpiredException(connectionEx.Message, authEx);
                    else
                        throw;
                }
                catch (TokenExpiredException ex)
                {
                    // This catch sees only TokenExpiredException raised inside the try body, which
                    // is logged and rethrown unchanged.
                    Logger.EsiSyncFailed(ex);
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.EsiSyncFailed(ex);

                    // Without any cached session the failure becomes ConnectionException; with
                    // one, the original exception is rethrown.
                    if (sessionInfo == null)
                        throw new ConnectionException("Failed to connect to ESI server", ex);
    
                    throw;
                }
            }
        }
    }
}
