// Stand-in for Plugin.InAppBilling's PurchaseState: the state of a purchase the store holds.
namespace Plugin.InAppBilling
{
    public enum PurchaseState
    {
        Purchased
    }
}
