/*
 * Provides Office 365 credentials through the device's MSAL provider. Token checks and service
 * creation both take a silent access token, one caller at a time. Each ExchangeService is newly
 * built, uses UTC, and authenticates with an OAuth bearer token from that call.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Ews.Exchange
{
    public class O365CredentialProvider(IDeviceServices services, Common.Contracts.ILogger logger) : IEwsCredentialProvider
    {
        private readonly Common.Contracts.ILogger _logger = logger;
        private readonly IDeviceServices _deviceServices = services;

        /// <summary>
        /// The semaphore is static, so silent token calls are serialized across every instance of
        /// this provider, not just within one.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new(1, 1);

        public async Task<MailRecipient> GetAccountDetails()
        {
            try
            {
                var details = await _deviceServices.MSALAuthenticationProvider.GetUserDetails();
                return new MailRecipient(details.Username);
            }
            catch (Exception ex)
            {
                _logger.FailedGettingAccountDetails(ex, "O365");
                // The bare throw rethrows the logged exception with its original stack.
                throw;
            }
        }

        public async Task ValidateCredentials(Credentials credsToTest)
        {
            await Semaphore.WaitAsync();
            try
            {
                // The passed credentials are not used. Validation succeeds when a silent token is
                // obtained and fails by the exception that call raises.
                await _deviceServices.MSALAuthenticationProvider.GetAccessTokenSilently();
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public async Task<ExchangeService> GetExchangeService(Credentials creds)
        {
            await Semaphore.WaitAsync();
            try
            {
                var authResult = await _deviceServices.MSALAuthenticationProvider.GetAccessTokenSilently();

                _logger.LogDebug(EventCodes.GetExchangeConnection, "Got access token expiry:[{0}]", authResult.Expiry);

                // The token is baked in at creation, so the returned service keeps that token
                // until its expiry, which is logged above.
                return new ExchangeService(ExchangeVersion.Exchange2015, TimeZoneInfo.Utc)
                {
                    Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx"),
                    Credentials = new OAuthCredentials(authResult.Token)
                };
            }
            finally
            {
                // Releasing in finally keeps a failed token call from holding the semaphore, which
                // would otherwise block every later caller.
                Semaphore.Release();
            }
        }
    }
}
