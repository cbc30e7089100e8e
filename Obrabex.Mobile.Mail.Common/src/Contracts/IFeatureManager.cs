/*
 * Declares an asynchronous check of whether a named feature is enabled.
 */
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IFeatureManager
    {
        Task<bool> IsFeatureEnabled(string featureName);
    }
}
