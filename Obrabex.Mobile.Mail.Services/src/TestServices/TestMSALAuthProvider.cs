/*
 * Stands in for the authentication provider with fixed results, so code that depends on the
 * interface runs without a real sign-in. Token calls complete at once with an expiry of
 * DateTime.MaxValue, user details are a fixed test account, and clearing tokens does nothing.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

using Microsoft.Identity.Client;

using System;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestMSALAuthProvider : IMSALAuthenticationProvider
    {
        public IPublicClientApplication GetProvider()
        {
            return null;
        }

        /// <summary>
        /// Ignores overrideScopes, and the interactive call returns the same token as this one.
        /// </summary>
        public Task<AccessToken> GetAccessTokenSilently(string[] overrideScopes = null)
        {
            return Task.FromResult<AccessToken>(new AccessToken("token", DateTime.MaxValue));
        }

        public Task<AccessToken> GetAccessTokenInteractively(string[] overrideScopes = null)
        {
            return Task.FromResult<AccessToken>(new AccessToken("token", DateTime.MaxValue));
        }

        public Task<MSALUserDetails> GetUserDetails()
        {
            return Task.FromResult<MSALUserDetails>(new MSALUserDetails() { Username = "Test@email.com", Provider = "test" });
        }

        public Task ClearTokens()
        {
            return Task.CompletedTask;
        }
    }
}
