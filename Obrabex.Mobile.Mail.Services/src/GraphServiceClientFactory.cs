/*
 * Builds a Microsoft Graph client whose requests carry a bearer token fetched silently from the
 * MSAL provider for the Graph API scopes.
 */
using Obrabex.Mobile.Common.Contracts;
using static Obrabex.Mobile.Mail.Common.Constants;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Microsoft.Graph;

namespace Obrabex.Mobile.Mail.Services
{
    public class GraphServiceClientFactory : IGraphServiceClientFactory
    {
        private readonly IMSALAuthenticationProvider _msalAuthenticationProvider;

        public GraphServiceClientFactory(IMSALAuthenticationProvider msalAuthenticationProvider)
        {
            _msalAuthenticationProvider = msalAuthenticationProvider;
        }

        public IGraphServiceClient GetAuthenticatedClient()
        {
            // The delegate is invoked for each outgoing request, so the token is fetched when a
            // request is sent rather than when the client is created.
            var graphServiceClient = new GraphServiceClient(new DelegateAuthenticationProvider(async (requestMessage) =>
                {
                    var accessToken = await _msalAuthenticationProvider.GetAccessTokenSilently(Scopes.GraphAPI);
                    requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken.Token);
                }));

            return graphServiceClient.ToInterface();
        }
    }
}
