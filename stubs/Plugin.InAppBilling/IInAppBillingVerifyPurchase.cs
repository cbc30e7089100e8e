// Stand-in for Plugin.InAppBilling's IInAppBillingVerifyPurchase: the app's own check of a purchase, which
// PurchaseAsync takes (the app passes none).
namespace Plugin.InAppBilling
{
    public interface IInAppBillingVerifyPurchase
    {
    }
}
