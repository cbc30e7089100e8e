// Stand-in for Plugin.InAppBilling's InAppBillingPurchase: a purchase as the app store holds it.
namespace Plugin.InAppBilling
{
    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }

        public string PurchaseToken { get; set; }

        public PurchaseState State { get; set; }
    }
}
