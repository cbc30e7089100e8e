/*
 * Declares asynchronous event reporting, either with a single name-value property pair or with an
 * optional dictionary of extra properties.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IAnalyticsService
    {
        Task RaiseEvent(string eventName, string propertyName, string propertyValue);
        Task RaiseEvent(string eventName, IDictionary<string, string> additionalProperties = null);
    }
}
