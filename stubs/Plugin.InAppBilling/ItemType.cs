// Stand-in for Plugin.InAppBilling's ItemType: the kind of item a store product is.
namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        InAppPurchase,
        Subscription
    }
}
