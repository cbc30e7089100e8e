/*
 * The server to sign in to and, for single sign-on, the address of its sign-in page (null when
 * the server takes a password).
 */
namespace Obrabex.Mobile.Common.Models
{
    public class EsiServerModel
    {
        public EsiServerModel(string authenticationServer, string authenticationUrl = null)
        {
            AuthenticationServer = authenticationServer;
            AuthenticationUrl = authenticationUrl;
        }

        public string AuthenticationServer { get; }
        public string AuthenticationUrl { get; }
    }
}
