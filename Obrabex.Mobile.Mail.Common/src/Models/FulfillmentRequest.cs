/*
 * Carries a distributor name and receipt for a fulfillment call.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public class FulfillmentRequest
    {
        public string Distributor { get; set; }

        public string Receipt { get; set; }
    }
}
