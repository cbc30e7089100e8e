/*
 * Wraps a Microsoft Graph GraphServiceClient in a new GraphClientWrapper on each call, so callers
 * can work through IGraphServiceClient.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Graph;

namespace Obrabex.Mobile.Mail.Common.Extensions
{
    public static class GraphExtensions
    {
        public static IGraphServiceClient ToInterface(this GraphServiceClient client)
        {
            return new GraphClientWrapper(client);
        }
    }
}
