/*
 * Subscription states; Inactive and Active share values with NotSubscribed and Subscribed.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public enum SubscriptionStatus
    {
        Unknown = 0,
        NotSubscribed = 1,
        Inactive = NotSubscribed,
        Processing = 2,
        Subscribed = 3,
        Active = Subscribed,
        Expired = 4
    }
}
