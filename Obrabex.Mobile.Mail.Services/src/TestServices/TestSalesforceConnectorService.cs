/*
 * Fakes purchase and subscription checks. It decodes the ticket from the ticket service as UTF-8
 * and compares it with fixed test account strings. A successful PostReceipt sets a flag, and later
 * GetSubscriptionStatus calls then return Active without fetching a ticket.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using System.Text;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestSalesforceConnectorService : ISalesforceConnectorService
    {
        private readonly IEsiTicketService _ticketService;
        private bool _hasPurchased;

        public TestSalesforceConnectorService(IEsiTicketService ticketService)
        {
            _ticketService = ticketService;
        }

        public async Task<bool> PostReceipt(string receipt, string distributor)
        {
            // Checks if token has expired by getting a ticket.
            var ticket = await _ticketService.GetTicket(string.Empty, string.Empty, string.Empty);

            // A ticket that matches the expired-token test account throws before the receipt is
            // checked, which leaves the purchase flag unchanged.
            if (Encoding.UTF8.GetString(ticket) == "tokenexpired@test.com")
            {
                throw new TokenExpiredException("Token Expired");
            }

            // Only the exact receipt text IAmValid counts. Any other value resets the flag to
            // false, even after an earlier success.
            _hasPurchased = receipt == "IAmValid";

            return _hasPurchased;
        }

        public async Task<SubscriptionStatus> GetSubscriptionStatus()
        {
            if (_hasPurchased)
            {
                return SubscriptionStatus.Active;
            }

            var ticket = await _ticketService.GetTicket(string.Empty, string.Empty, string.Empty);

            return ((Encoding.UTF8.GetString(ticket) == "subscribed@test.com")) ? SubscriptionStatus.Active : SubscriptionStatus.Inactive;
        }
    }
}
