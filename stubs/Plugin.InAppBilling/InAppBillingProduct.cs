// Stand-in for Plugin.InAppBilling's InAppBillingProduct: a product as the app store lists it.
namespace Plugin.InAppBilling
{
    public class InAppBillingProduct
    {
        public string ProductId { get; set; }

        public string Description { get; set; }

        public string LocalizedPrice { get; set; }
    }
}
