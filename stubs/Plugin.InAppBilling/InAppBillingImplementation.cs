// Stand-in for Plugin.InAppBilling's InAppBillingImplementation: the app store on this host. It lists the
// products it is asked for but takes no payment, so a purchase does not go through and the account holds
// no purchases. Only a test can add a purchase (Purchases is internal, visible to the test assembly).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public class InAppBillingImplementation : IInAppBilling
    {
        internal List<InAppBillingPurchase> Purchases { get; } = new List<InAppBillingPurchase>();

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            return Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds
                .Select(id => new InAppBillingProduct { ProductId = id, Description = id, LocalizedPrice = string.Empty })
                .ToList());
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            return Task.FromResult<IEnumerable<InAppBillingPurchase>>(Purchases.ToList());
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, IInAppBillingVerifyPurchase verifyPurchase = null)
        {
            throw new InAppBillingPurchaseException(PurchaseError.PaymentNotAllowed, "This store takes no payment");
        }

        public void Dispose()
        {
        }
    }
}
