/*
 * Exposes only the Microsoft Graph Me request builder behind an interface.
 */
using Microsoft.Graph;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IGraphServiceClient
    {
        IUserRequestBuilder Me { get; }
    }
}
