/*
 * Fake ticket service. The ticket is the UTF-8 bytes of the stored Esi account's email, read on a
 * thread-pool task; the nonce, service name and return URL are ignored.
 */
using System.Text;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestEsiTicketService : IEsiTicketService
    {
        private readonly IDeviceServices _deviceServices;

        public TestEsiTicketService(IDeviceServices deviceServices)
        {
            _deviceServices = deviceServices;
        }

        public Task<byte[]> GetTicket(string nonce, string serviceName, string returnUrl)
        {
            return Task.Run(() =>
            {
                return Encoding.UTF8.GetBytes(_deviceServices.Credentials.GetCredentials(CredentialType.Esi).Result.Email);
            });
        }
    }
}
