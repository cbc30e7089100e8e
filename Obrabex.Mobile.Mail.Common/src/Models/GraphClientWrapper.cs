/*
 * Exposes only the Me request builder of a real Graph client through IGraphServiceClient, so
 * calling code depends on the interface.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Microsoft.Graph;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class GraphClientWrapper : IGraphServiceClient
    {
        public GraphClientWrapper(GraphServiceClient realClient)
        {
            _realClient = realClient;
        }

        public IUserRequestBuilder Me => _realClient.Me;

        private readonly GraphServiceClient _realClient;
    }
}
