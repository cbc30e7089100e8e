/*
 * Forwards each analytics event name and its property dictionary unchanged to App Center's
 * Analytics.TrackEvent, with no filtering or buffering of its own.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Mail.Common.Contracts;
using Microsoft.AppCenter.Analytics;

namespace Obrabex.Mobile.Mail.Services
{
    public class AppCentreAnalyticsEndpoint : IAnalyticsEndpoint
    {
        public void RaiseEvent(string eventName, IDictionary<string, string> properties = default(IDictionary<string, string>))
        {
            Analytics.TrackEvent(eventName, properties);
        }
    }
}
