/*
 * Gets Microsoft 365 access tokens through MSAL, either silently from the client's cache for the
 * first cached account or interactively. MSAL failures come out as MSALAuthenticationException
 * with an event code, so callers can tell whether signing in again is needed, the user cancelled
 * or it simply failed. Moving from a silent failure to the interactive call is left to the caller.
 * Both calls return the token with its expiry converted to UTC.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Microsoft.Identity.Client;

namespace Obrabex.Mobile.Services
{
    /// <summary>
    /// Signs in to Microsoft 365 through MSAL. A device supplies the client (<see cref="GetProvider"/>),
    /// which is built once and keeps the signed-in account and its tokens. Without scopes given, the
    /// Exchange Web Services scope is asked for.
    /// </summary>
    public abstract class BaseMSALAuthenticationProvider : IMSALAuthenticationProvider
    {
        protected static readonly string[] DefaultScopes = { "https://outlook.office.com/EWS.AccessAsUser.All" };

        private IPublicClientApplication _client;

        public abstract IPublicClientApplication GetProvider();

        /// <summary>
        /// The client is built on first use and the same instance is reused after that, so the
        /// cache of accounts and tokens persists between calls.
        /// </summary>
        private IPublicClientApplication Client => _client ??= GetProvider();

        public async Task<AccessToken> GetAccessTokenSilently(string[] overrideScopes = null)
        {
            try
            {
                // With no cached account the account is null, and MSAL then reports
                // MsalUiRequiredException, which becomes UserInteractionRequired.
                var account = (await Client.GetAccountsAsync()).FirstOrDefault();
                var result = await Client.AcquireTokenSilent(overrideScopes ?? DefaultScopes, account).ExecuteAsync();
                return new AccessToken(result.AccessToken, result.ExpiresOn.UtcDateTime);
            }
            catch (MsalUiRequiredException ex)
            {
                throw new MSALAuthenticationException(MSALAuthenticationEventCodes.UserInteractionRequired, "Signing in again is required.", ex);
            }
            catch (MsalException ex)
            {
                throw new MSALAuthenticationException(MSALAuthenticationEventCodes.AuthenticationFailed, "Failed getting an access token.", ex);
            }
        }

        public async Task<AccessToken> GetAccessTokenInteractively(string[] overrideScopes = null)
        {
            try
            {
                var result = await Client.AcquireTokenInteractive(overrideScopes ?? DefaultScopes).ExecuteAsync();
                return new AccessToken(result.AccessToken, result.ExpiresOn.UtcDateTime);
            }
            catch (MsalClientException ex) when (ex.ErrorCode == MsalError.AuthenticationCanceledError)
            {
                throw new MSALAuthenticationException(MSALAuthenticationEventCodes.UserCancelledAuthentication, "The user cancelled signing in.", ex);
            }
            catch (MsalException ex)
            {
                throw new MSALAuthenticationException(MSALAuthenticationEventCodes.AuthenticationFailed, "Signing in failed.", ex);
            }
        }

        /// <summary>
        /// The signed-in account, or null when nobody is signed in.
        /// </summary>
        public async Task<MSALUserDetails> GetUserDetails()
        {
            var account = (await Client.GetAccountsAsync()).FirstOrDefault();
            // Provider holds the account's Environment, the host of the authority it signed in
            // with.
            return account == null ? null : new MSALUserDetails { Username = account.Username, Provider = account.Environment };
        }

        public async Task ClearTokens()
        {
            // Every cached account is removed, so the next silent call fails with
            // UserInteractionRequired.
            foreach (var account in await Client.GetAccountsAsync())
            {
                await Client.RemoveAsync(account);
            }
        }
    }
}
