// Stand-in for Prism's SubscriptionToken (Prism.Core): names one subscription for Unsubscribe.
namespace Prism.Events
{
    public sealed class SubscriptionToken
    {
    }
}
