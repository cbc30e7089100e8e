/*
 * Declares one method that returns an authenticated Graph client interface.
 */
namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IGraphServiceClientFactory
    {
        IGraphServiceClient GetAuthenticatedClient();
    }
}
