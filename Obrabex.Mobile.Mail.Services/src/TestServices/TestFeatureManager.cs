/*
 * Implements IFeatureManager by reporting every requested feature as enabled.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestFeatureManager : IFeatureManager
    {
        /// <summary>
        /// Ignores featureName, even null, and returns an already completed task.
        /// </summary>
        public Task<bool> IsFeatureEnabled(string featureName) => Task.FromResult(true);
    }
}
