using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Services
{
    public abstract class BaseDeviceInteraction
    {
        protected readonly IBioAuthentication BioAuthentication;
        protected readonly IEsiAccountServices EsiAccountServices;

        public BaseDeviceInteraction(IBioAuthentication bioAuthentication, IEsiAccountServices esiAccountServices)
        {
            BioAuthentication = bioAuthentication;
            EsiAccountServices = esiAccountServices;
        }

        /// <summary>
        /// Queries the current authentication state of the device
        /// </summary>
        /// <returns>Whether Biometrics is available for the device (NoHardware, NotEnrolled, Available) and meets policy requirements for usage with Remember Password</returns>
        public virtual async Task<bool> IsBioAuthAvailable(string username, bool ignorePolicyCheckException = false)
        {
            try
            {
                var mobilePolicy = await EsiAccountServices.GetMobilePolicy(username);
                if (!mobilePolicy.AllowPasswordSave)
                {
                    return false;
                }
            }
            catch (AccountException)
            {
                if (!ignorePolicyCheckException)
                {
                    throw;
                }
            }

            return await BioAuthentication.GetAvailabilityAsync(false) == BioAvailability.Available;
        }

        /// <summary>
        /// Performs bio authentication
        /// </summary>
        /// <param name="title">The title of the bio authentication request</param>
        /// <param name="reason">The reason for the bio authentication request</param>
        /// <param name="allowPinFallback">Allow Pin fallback when biometric is unavailable</param>
        /// <returns>Returns the result of the authentication</returns>
        public virtual async Task<BioAuthenticationResult> PerformBioScan(string title, string reason, bool allowPinFallback = false)
        {
            var config = new BioAuthenticationRequestConfiguration(title, reason)
            {
                AllowAlternativeAuthentication = allowPinFallback
            };

            var authResult = await BioAuthentication.AuthenticateAsync(config, CancellationToken.None);
            return authResult;
        }
    }
}
