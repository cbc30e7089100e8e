/*
 * Obtains ESI refresh tokens, either from an email and password or from an encrypted SSO token,
 * and exchanges the stored refresh token for a short-lived session token held in memory. Refresh
 * tokens are stored as JSON in the credential store under the refresh-token credential type, along
 * with a renew-at time set halfway through their life. GetSessionToken reuses the cached session
 * token until it expires, then calls LoadSessionToken. LoadSessionToken reads the refresh token
 * through GetRefreshSessionToken, which may first renew it by calling CreateOrUpdateRefreshToken
 * with the old refresh token as the password. Saving a refresh token clears the cached session
 * token and the cached session info.
 */
using System;
using System.Diagnostics;
using System.Security.Authentication;
using System.Threading.Tasks;
using Obrabex.Common.Crypto;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Newtonsoft.Json;

namespace Obrabex.Mobile.ESI
{
	/// <inheritdoc cref="IEsiTokenService" />
	public class EsiTokenService : IEsiTokenService, ITokenCache
	{
		readonly IDeviceStorage _deviceStorage;
		readonly ICredentialStore _credentialStore;
		readonly IDeviceSettings _deviceSettings;
		readonly ILogger _logger;

		/// <summary>
		/// Cached session token string shared by GetSessionToken, LoadSessionToken and
		/// ClearSessionToken; null means none is held, and the next GetSessionToken must fetch one.
		/// </summary>
		string _sessionToken;

		/// <summary>
		/// Constructor for the ESI token service.
		/// </summary>
		/// <param name="deviceSettings">Device Settings.</param>
		/// <param name="credentialStore">Credential Store.</param>
		/// <param name="deviceStorage">Device Storage.</param>
		/// <param name="logger">Error logging</param>
		public EsiTokenService(IDeviceSettings deviceSettings, ICredentialStore credentialStore, IDeviceStorage deviceStorage, ILogger logger)
		{
			_deviceStorage = deviceStorage;
			_deviceSettings = deviceSettings;
			_credentialStore = credentialStore;
			_logger = logger;

			ServiceConnection.EnforceTlsPolicies = false;
		}

		/// <summary>
		/// Create or update a refresh token from SecureEmail service.
		/// </summary>
		/// <param name="credentials">Credentials.</param>
		/// <returns>Refresh token.</returns>
		public async Task<string> CreateOrUpdateRefreshToken(Credentials credentials)
		{
			try
			{
				var options = EsiBaseService.getConnectionOptions(_deviceSettings);
				using (var secret = Secret.FromString(credentials.Password))
				{
					using (var sc = new ServiceConnection(credentials.Server, credentials.Email, secret, options))
					{
						// The password is exchanged for a refresh token, which is saved before it
						// is returned; saving also clears any cached session token.
						var refreshToken = sc.GetToken(new TokenRequest { TokenType = "Refresh" });
						await SaveRefreshToken(credentials.Email, credentials.Server, refreshToken);

						return refreshToken;
					}
				}
			}
			catch (Exception e)
			{
				_logger.FailedToCreateRefreshToken(e, credentials.Server, credentials.Email);
				// Invalid credentials get their own exception code without the inner exception,
				// while every other failure is wrapped with the original exception attached.
				if (e is InvalidCredentialException)
				{
					throw new CredentialException(ExceptionCode.InvalidCredentials, "Credentials were invalid and couldn't create refresh token");
				}
				throw new CredentialException(ExceptionCode.UnableToCreateRefreshToken, "Failed to create refresh token", e);
			}
		}

		/// <summary>
		/// Create or update a refresh token from SecureEmail service using the sso token
		/// </summary>
		public async Task<string> CreateOrUpdateRefreshToken(string server, string ssoToken, byte[] secret)
		{
			string username = null;
			try
			{
				var options = EsiBaseService.getConnectionOptions(_deviceSettings);

				using (var decryptionSecret = Secret.FromByteArray(secret, SecretProtection.None))
				{
					// The SSO token arrives Base64 encoded and AES key wrapped; the caller's
					// secret is taken without protection and used as the unwrapping key.
					using (var ssoTokenEncrypted = Secret.FromByteArray(Convert.FromBase64String(ssoToken), SecretProtection.AesKw256))
					{
						var ssoTokenBytes = ssoTokenEncrypted.Unprotect(decryptionSecret);
						// The unwrapped bytes are read as UTF-8 text, and that text becomes the
						// connection secret, with no user name given.
						var review = System.Text.Encoding.UTF8.GetString(ssoTokenBytes.ToArray());

						using (var ssoTokenSecret = Secret.FromString(review))
						using (var sc = new ServiceConnection(server, null, ssoTokenSecret, options))
						{
							var refreshToken = sc.GetToken(new TokenRequest { TokenType = "Refresh" });
							// The user name is read from the connection, since the caller supplies
							// only the SSO token.
							await SaveRefreshToken(sc.UserName, server, refreshToken);

							return refreshToken;
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.FailedToCreateRefreshToken(e, server, username ?? "Unknown");
				if (e is InvalidCredentialException)
				{
					throw new CredentialException(ExceptionCode.InvalidCredentials, "Credentials were invalid and couldn't create refresh token");
				}
				throw new CredentialException(ExceptionCode.UnableToCreateRefreshToken, "Failed to create refresh token", e);
			}
		}

		/// <summary>
		/// Logout refresh token.
		/// </summary>		
		public async Task LogoutRefreshToken()
		{
			// Nothing is sent when no refresh token is stored or the device is offline, and the
			// method simply returns.
			var credentials = await _credentialStore.GetCredentials(CredentialType.RefreshToken);
			if (credentials == null)
			{
				return;
			}
			if (_deviceSettings.HasInternetConnectivity() == false)
			{
				return;
			}
			try
			{
				var refreshToken = JsonConvert.DeserializeObject<PersistentRefreshToken>(credentials.Password);
				var r = refreshToken.Token;
				if (r != null)
				{
					// The options are built from the defaults for the device OS, with the device
					// id sent as the client cookie and the client version attached.
					var options = Utilities.GetDefaultServiceConnectionOptions(_deviceSettings.GetDeviceOS());
					options.ClientInfo = new ClientInfo
					{
						Cookie = _deviceSettings.GetDeviceId(),
						ClientVersion = _deviceSettings.GetClientVersion()
					};
					using (var secret = Obrabex.Common.Crypto.Secret.FromString(r))
					{
						using (var sc = new ServiceConnection(credentials.Server, null, secret, options))
						{
							sc.Logout();
							return;
						}
					}
				}
			}
			catch (Exception e)
			{
				// Failures inside the try, including stored data that cannot be parsed, are only
				// logged and are not rethrown.
				_logger.FailedToLogoutRefreshToken(e, credentials.Server, credentials.Email);
			}
		}

		/// <summary>
		/// Get the refresh token status.
		/// </summary>
		/// <returns>The refresh token status.</returns>
		public async Task<RefreshTokenStatus> GetRefreshTokenStatus()
		{
			var credentials = await _credentialStore.GetCredentials(CredentialType.RefreshToken);
			if (credentials == null)
			{
				return RefreshTokenStatus.NotSet;
			}
			try
			{
				var refreshToken = JsonConvert.DeserializeObject<PersistentRefreshToken>(credentials.Password);

				var tokenDetails = TokenDetails.Parse(refreshToken.Token);
				var now = DateTime.UtcNow;

				// Only expiry is checked here, so a token past its renew-at time but not yet
				// expired still counts as Valid.
				if (tokenDetails.ExpirationUtc < now)
				{
					return RefreshTokenStatus.Expired;
				}
				return RefreshTokenStatus.Valid;
			}
			catch (Exception e)
			{
				// Stored data that cannot be deserialized or parsed is reported as NotSet, the
				// same as having no credentials.
				_logger.FailedToGetRefreshToken(e, credentials.Server, credentials.Email);
				return RefreshTokenStatus.NotSet;
			}
		}

		public async Task<bool> IsSSORefreshToken()
		{
			var credentials = await _credentialStore.GetCredentials(CredentialType.RefreshToken);
			if(credentials == null)
			{
				return false;
			}

			try
			{
				var refreshToken = JsonConvert.DeserializeObject<PersistentRefreshToken>(credentials.Password);
				// A refresh token counts as SSO when its parsed details contain "sso" in any
				// letter case; parse errors give false.
				return TokenDetails.Parse(refreshToken.Token).Details.Contains("sso", StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception e)
			{
				_logger.FailedToGetRefreshToken(e, credentials.Server, credentials.Email);
				return false;
			}
		}

		/// <summary>
		/// Clears the session token so that the next call to <see cref="GetSessionToken"/> will refresh the token.
		/// This is implicitly called whenever the refresh token is changed, the user logs out or resets the app
		/// </summary>
		public void ClearSessionToken()
		{
			this._sessionToken = null;
		}

		/// <summary>
		/// Get the session token from the refresh token.
		/// </summary>
		/// <returns>The session token.</returns>
		/// <param name="credentials">Credentials.</param>
		public async Task<Secret> GetSessionToken(Credentials credentials, ServiceConnectionOptions options = null)
		{
			// An empty cache, or a cached token whose expiry has passed, triggers
			// LoadSessionToken; a cached token that is still valid is reused without a server
			// call.
			if (this._sessionToken == null)
			{
				await LoadSessionToken(credentials, options);
			}
			else
			{
				// check if the session token has expired
				using (var token = Secret.FromString(_sessionToken))
				{
					var details = TokenDetails.Parse(token);
					if (details.ExpirationUtc < DateTime.UtcNow)
					{
						await LoadSessionToken(credentials, options);
					}
				}
			}
			Debug.Assert(_sessionToken != null);
			// A new Secret is created from the cached string on every call.
			return Secret.FromString(_sessionToken);
		}

		private async Task LoadSessionToken(Credentials credentials, ServiceConnectionOptions options)
		{
			try
			{
				_logger.LogDebug(LogEventCodes.GetSessionToken, "Getting ESI session token");
				// A null result covers three cases: no stored token, an expired token, or data
				// that could not be read. All three end in TokenExpiredException, which the
				// general catch below logs and rethrows.
				var refreshToken = await GetRefreshSessionToken();
				if (refreshToken == null)
				{
					throw new TokenExpiredException("The refresh token has expired. Authentication is required.");
				}
				using (var secret = Secret.FromString(refreshToken))
				{
					using (var sc = new ServiceConnection(credentials.Server, null, secret, options))
					{
						// The refresh token is exchanged for a token of type Full, and that token
						// becomes the cached session token.
						this._sessionToken = sc.GetToken(new TokenRequest { TokenType = "Full" });
						return;
					}
				}
			}
			catch (AccessDeniedException ade)
			{
				// Only an authentication-required fault becomes an AuthenticationException; other
				// access-denied faults are rethrown unchanged. Because this clause catches them,
				// they skip the logging in the general catch.
				if (ade.CPFaultSubCode == CPFaultSubCode.AuthenticationRequired)
				{
					throw new AuthenticationException("Failed getting session token. Authentication is required.", ade);
				}
				else
				{
					throw;
				}
			}
			catch (Exception e)
			{
				_logger.FailedToGetSessionToken(e, credentials.Server, credentials.Email);
				throw;
			}
		}

		private async Task SaveRefreshToken(string username, string server, string refreshToken)
		{
			var tokenDetails = TokenDetails.Parse(refreshToken);
			// we want the Renewdate date to be halfway through the life of the refresh token - if we're online at that time, we'll request a new one
			var now = DateTime.UtcNow;
			// Example: a token with a 12-hour lifetime (43200 s) gets a renewal time 21600 s from
			// now. The half-life is counted from the current time, not from the issue time.
			var tokenRenewalDate = now.AddSeconds((tokenDetails.ExpirationUtc - tokenDetails.IssueUtc).TotalSeconds / 2);
			var tokenEncoded = JsonConvert.SerializeObject(new PersistentRefreshToken(refreshToken, tokenRenewalDate));
			_credentialStore.SetCredentials(CredentialType.RefreshToken, new Credentials(username, tokenEncoded, server));
			// The credentials are committed before the caches are cleared, so the next session
			// request reads the new refresh token.
			await _credentialStore.Commit(CredentialType.RefreshToken);

			// Clear the session info
			SessionInfo.SetCached(null, _deviceStorage, _logger);
			ClearSessionToken();
		}

		private async Task<string> GetRefreshSessionToken()
		{
			var credentials = await _credentialStore.GetCredentials(CredentialType.RefreshToken);
			if (credentials == null)
			{
				return null;
			}
			try
			{
				var refreshToken = JsonConvert.DeserializeObject<PersistentRefreshToken>(credentials.Password);
				var encodedRefreshToken = refreshToken.Token;
				var tokenDetails = TokenDetails.Parse(encodedRefreshToken);

				var now = DateTime.UtcNow;

				// An expired refresh token yields null, which LoadSessionToken turns into
				// TokenExpiredException.
				if (tokenDetails.ExpirationUtc < now)
				{
					//Refresh token expired
					encodedRefreshToken = null;
				}
				else if (refreshToken.RenewAtUtc < now)
				{
					// try to get a new refresh token
					try
					{
						// Once the renew-at time has passed, the current refresh token is used as
						// the password to get a new one, and that call saves the new token and
						// clears the session token. If renewal fails, the old token, which has not
						// yet expired, is returned so the session request can still proceed.
						encodedRefreshToken = await CreateOrUpdateRefreshToken(new Credentials(credentials.Email, encodedRefreshToken, credentials.Server));
					}
					catch (Exception e)
					{
						_logger.FailedToGetRefreshToken(e, credentials.Server, credentials.Email);
						encodedRefreshToken = refreshToken.Token;
					}
				}
				return encodedRefreshToken;
			}
			catch (Exception e)
			{
				// Stored data that cannot be read is logged and treated as having no token.
				_logger.FailedToGetRefreshToken(e, credentials.Server, credentials.Email);
				return null;
			}
		}
	}
}
