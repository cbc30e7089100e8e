/*
 * Subscription store contract: lists purchasable products from Plugin.InAppBilling, reads the
 * current subscription status, and buys a product by id, reporting success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Models;
using Plugin.InAppBilling;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface ISubscriptionService
    {
        Task<IEnumerable<InAppBillingProduct>> GetProducts();
        Task<SubscriptionStatus> GetSubscriptionStatus();
        Task<bool> PurchaseProduct(string productId);
    }
}
