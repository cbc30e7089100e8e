/*
 * Posts a purchase receipt with its distributor, reporting success as a bool, and reads the
 * subscription status.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface ISalesforceConnectorService
    {
        Task<bool> PostReceipt(string receipt, string distributor);
        Task<SubscriptionStatus> GetSubscriptionStatus();
    }
}
