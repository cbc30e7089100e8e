using Obrabex.Mobile.Mail.Common.Models;
using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The subscription status has changed.
    /// </summary>
    public class SubscriptionUpdatedEvent : PubSubEvent<SubscriptionStatus>
    {
    }
}
