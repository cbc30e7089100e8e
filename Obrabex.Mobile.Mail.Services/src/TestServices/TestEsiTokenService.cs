/*
 * Fake token service that issues fixed token strings, reports that a refresh token exists and is
 * not SSO, and treats logout as a no-op.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestEsiTokenService : IEsiTokenService
    {
        private readonly IDeviceServices _deviceServices;

        public TestEsiTokenService(IDeviceServices deviceServices)
        {
            _deviceServices = deviceServices;
        }

        /// <summary>
        /// Stores and commits the credentials as Esi before returning, so later reads of Esi
        /// credentials from the store return this account.
        /// </summary>
        public async Task<string> CreateOrUpdateRefreshToken(Credentials credentials)
        {
            _deviceServices.Credentials.SetCredentials(CredentialType.Esi, credentials);
            await _deviceServices.Credentials.Commit(CredentialType.Esi);

            return "test";
        }

        /// <summary>
        /// Ignores all arguments and returns a fixed string.
        /// </summary>
        public Task<string> CreateOrUpdateRefreshToken(string server, string ssoToken, byte[] secret)
        {
            return Task.Run(() =>
            {
                return "throw new NotImplementedException();";
            });
        }

        public Task LogoutRefreshToken()
        {
            return Task.CompletedTask;
        }

        public Task<RefreshTokenStatus> GetRefreshTokenStatus()
        {
            return Task.FromResult(RefreshTokenStatus.Exists);
        }

        public Task<bool> IsSSORefreshToken()
        {
            return Task.FromResult<bool>(false);
        }
    }
}
