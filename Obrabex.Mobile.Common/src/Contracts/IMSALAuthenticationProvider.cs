/*
 * Wraps an MSAL public client application: gets access tokens silently or interactively,
 * optionally with overridden scopes, reads user details and clears tokens.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
	public interface IMSALAuthenticationProvider
	{
		Microsoft.Identity.Client.IPublicClientApplication GetProvider();
		Task<AccessToken> GetAccessTokenSilently(string[] overrideScopes = null);

		Task<AccessToken> GetAccessTokenInteractively(string[] overrideScopes = null);

		Task<MSALUserDetails> GetUserDetails();

		Task ClearTokens();
	}

}
