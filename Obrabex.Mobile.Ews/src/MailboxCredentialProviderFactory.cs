/*
 * Picks a credential provider for mail access from the mailbox type in device settings, and passes
 * each provider the same device services and logger.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Ews
{
    public class MailboxCredentialProviderFactory : IMailboxCredentialFactory
    {
        private readonly IDeviceServices _deviceServices;
        private readonly ILogger _logger;

        public MailboxCredentialProviderFactory(IDeviceServices deviceServices, ILogger logger)
        {
            _deviceServices = deviceServices;
            _logger = logger;
        }

        public IEwsCredentialProvider GetCredentialsProvider()
        {
            // Settings are read on every call, so each call returns a new provider that reflects
            // the current mailbox type.
            switch (_deviceServices.Settings.GetMailboxType())
            {
                case MailboxType.Exchange:
                    return new EwsCredentialProvider(_deviceServices, _logger);
                case MailboxType.Office365:
                    return new O365CredentialProvider(_deviceServices, _logger);
                // Any other mailbox type falls back to the Exchange provider.
                default:
                    return new EwsCredentialProvider(_deviceServices, _logger);
            }
        }
    }
}
