/*
 * Creates, updates, checks and logs out a refresh token, built either from credentials or from a
 * server, SSO token and secret.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface IEsiTokenService
  {
		Task<string> CreateOrUpdateRefreshToken(Credentials credentials);
		Task<string> CreateOrUpdateRefreshToken(string server, string ssoToken, byte[] secret);
    Task LogoutRefreshToken();
		Task<RefreshTokenStatus> GetRefreshTokenStatus();
    Task<bool> IsSSORefreshToken();
  }
}
