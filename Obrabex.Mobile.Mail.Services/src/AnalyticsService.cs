using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Services
{
    public class AnalyticsService : IAnalyticsService
    {
        private readonly IAnalyticsEndpoint _analyticsEndpoint;
        private readonly IDeviceServices _deviceServices;
        private readonly ISubscriptionService _subscriptionService;
        private readonly IEsiAccountServices _esiAccountServices;

        /// <summary>
        /// Used to store the default analytics properties
        /// </summary>
        private IDictionary<string, string> _defaultProperties = null;

        /// <summary>
        /// Analytics service initialisaton
        /// </summary>
        /// <param name="analyticsEndpoint">AppCentre</param>
        public AnalyticsService(IAnalyticsEndpoint analyticsEndpoint, IDeviceServices deviceServices, ISubscriptionService subscriptionService, IEsiAccountServices esiAccountServices)
        {
            _analyticsEndpoint = analyticsEndpoint;
            _deviceServices = deviceServices;
            _subscriptionService = subscriptionService;
            _esiAccountServices = esiAccountServices;
        }

        /// <summary>
        /// Used to raise a point event with a single property
        /// </summary>
        /// <param name="eventName">Event name that will be raised</param>
        /// <param name="propertyName">Single properties name</param>
        /// <param name="propertyValue">Singles properties value</param>
        public async Task RaiseEvent(string eventName, string propertyName, string propertyValue)
        {
            await RaiseEvent(eventName, new Dictionary<string, string> { { propertyName, propertyValue } });
        }

        /// <summary>
        /// Used to raise a point event with meta properties
        /// </summary>
        /// <param name="eventName">Event name that will be raised</param>
        /// <param name="additionalProperties">Meta properties where key=property name and value=property value</param>
        /// <remarks>If additional properties are passed in they will override any existing default properties</remarks>
        public async Task RaiseEvent(string eventName, IDictionary<string, string> additionalProperties = null)
        {
            if (_defaultProperties == null)
            {
                _defaultProperties = await GetDefaultProperties();
            }

            if (additionalProperties == null)
                _analyticsEndpoint.RaiseEvent(eventName, _defaultProperties);
            else
                _analyticsEndpoint.RaiseEvent(eventName, additionalProperties.Concat(_defaultProperties).GroupBy(e => e.Key).ToDictionary(g => g.Key, g => g.First().Value));
        }

        /// <summary>
        /// Gets the default properties that should be included in analytic events
        /// </summary>
        /// <returns>Dictionary containing default properties</returns>
        private async Task<IDictionary<string, string>> GetDefaultProperties()
        {
            var properties = new Dictionary<string, string>
            {
                {"Platform", System.Enum.GetName(typeof(DeviceOS), _deviceServices.Settings.GetDeviceOS()) },
                {"Version", _deviceServices.Settings.GetClientVersion() },
                {"SubscriptionStatus", await GetSubscriptionStatus() },
                {"MailboxType", System.Enum.GetName(typeof(MailboxType), _deviceServices.Settings.GetMailboxType()) },
                {"MailboxMode", System.Enum.GetName(typeof(MailboxMode), _deviceServices.Settings.GetMailboxMode()) },
                {"Intune", _deviceServices.MAMProvider.IsMAMSupported.ToString() },
                {"AccountDeletionRequested", await GetAccountDeletionStatus() }
            };

            return properties;
        }

        /// <summary>
        /// Gets the Subscription Status
        /// </summary>
        /// <remarks>
        /// Will attempt to get the subscription status from the API, failing that will return the cached value, if no cached value it will return unknown
        /// </remarks>
        private async Task<string> GetSubscriptionStatus()
        {
            try
            {
                var subscriptionStatus = await _subscriptionService.GetSubscriptionStatus();
                return System.Enum.GetName(typeof(SubscriptionStatus), subscriptionStatus);
            }
            catch (System.Exception)
            {
                if (System.Enum.TryParse(_deviceServices.Settings.GetValueAsString("SDX_SUBSCRIPTION_STATUS"), out SubscriptionStatus cachedStatus))
                {
                    return cachedStatus.ToString();
                }
                else
                {
                    return System.Enum.GetName(typeof(SubscriptionStatus), SubscriptionStatus.Unknown);
                }
            }
        }

        /// <summary>
        /// Gets the Account Deletion status
        /// </summary>
        private async Task<string> GetAccountDeletionStatus()
        {
            var accountDeletionStatus = await _esiAccountServices.GetAccountDeletionStatus();
            return accountDeletionStatus.HasValue.ToString();
        }
    }
}
