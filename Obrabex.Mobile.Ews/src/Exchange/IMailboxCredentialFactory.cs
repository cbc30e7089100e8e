/*
 * Hands out the credential provider used to build EWS connections.
 */
namespace Obrabex.Mobile.Ews.Exchange
{
    public interface IMailboxCredentialFactory
    {
        IEwsCredentialProvider GetCredentialsProvider();
    }
}
