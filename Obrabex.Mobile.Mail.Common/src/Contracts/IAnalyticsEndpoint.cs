/*
 * Declares a sink that records a named event, with optional string key-value properties.
 */
using System.Collections.Generic;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IAnalyticsEndpoint
    {
        void RaiseEvent(string eventName, IDictionary<string, string> properties = null);
    }
}
