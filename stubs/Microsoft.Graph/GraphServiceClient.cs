// Stand-in for Microsoft.Graph v4: GraphServiceClient, the authentication provider contract and the
// Me request builder. Graph is a cloud service; this client holds its provider and builds request
// URLs, and sends nothing.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return AuthenticateRequestAsyncDelegate == null ? Task.CompletedTask : AuthenticateRequestAsyncDelegate(request);
        }
    }

    public interface IUserRequestBuilder
    {
        string RequestUrl { get; }
    }

    public class UserRequestBuilder : IUserRequestBuilder
    {
        public UserRequestBuilder(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }

        public GraphServiceClient Client { get; }
    }

    public class GraphServiceClient
    {
        /// <summary>
        /// Unlike the library's constructor, which also takes an optional HTTP provider, this stub
        /// takes only the authentication provider.
        /// </summary>
        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider ?? throw new ArgumentNullException(nameof(authenticationProvider));
        }

        public string BaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";

        public IAuthenticationProvider AuthenticationProvider { get; }

        public IUserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);
    }
}
