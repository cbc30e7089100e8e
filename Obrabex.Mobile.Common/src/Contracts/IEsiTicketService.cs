/*
 * Asynchronously fetches a ticket as raw bytes for a nonce, service and return URL.
 */
using System.Threading.Tasks;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface IEsiTicketService
  {
    Task<byte[]> GetTicket(string nonce, string serviceName, string returnUrl);
  }
}
