/*
 * Gets a ticket for a nonce, service name and return URL over a fresh connection and normalizes
 * failures. An authentication error that wraps a TokenInvalid fault becomes TokenExpiredException,
 * and other failures are logged and rewrapped as ConnectionException.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib;
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using Ex = Obrabex.Mobile.Common.Exceptions;

namespace Obrabex.Mobile.ESI
{
    public class EsiTicketService : EsiBaseService,IEsiTicketService
    {
        public EsiTicketService(IDeviceSettings deviceSettings, ICredentialStore credentialStore, 
            IDeviceStorage deviceStorage, IEsiTokenService tokenService, ILogger logger) 
            : base(deviceStorage, credentialStore, deviceSettings, (ITokenCache)tokenService, logger)
        { }

        public async Task<byte[]> GetTicket(string nonce, string serviceName, string returnUrl)
        {
            using (var connection = await CreateConnection())
            {
                try
                {
                    return connection.GetTicket(nonce, serviceName, returnUrl);
                }
                catch(AuthenticationException ae)
                {
                    // Any other AuthenticationException is rethrown unchanged and unlogged. The
                    // TokenExpiredException thrown here leaves the try statement without reaching
                    // the sibling catch clauses below.
                    var inner = ae.InnerException as ConnectionPointException;
                    if (inner != null &&
                        inner.CPFaultCode == CPFaultCode.Authentication && 
                        inner.CPFaultSubCode == CPFaultSubCode.TokenInvalid)
                    {
                        throw new Ex.TokenExpiredException(inner.Message, ae);
                    }
                    else
                        throw;
                }
                catch (Ex.TokenExpiredException ex)
                {
                    Logger.EsiTicketFailed(ex);
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.EsiTicketFailed(ex);
                    // Exceptions from CreateConnection are outside this try, so they are not
                    // wrapped here.
                    throw new Ex.ConnectionException("Failed to connect to ESI server", ex);
                }
            }
        }
    }
}
