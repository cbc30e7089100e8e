/*
 * No-op analytics endpoint: raised events and their properties are discarded.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestAnalyticsEndpoint : IAnalyticsEndpoint
    {
        public void RaiseEvent(string eventName, IDictionary<string, string> properties = null)
        {
        }
    }
}
