/*
 * Decides whether a named feature is switched on for the current device, using toggles read once
 * from an embedded JSON resource at construction. A feature is on only if it has an entry, its
 * block for this OS is enabled, and its server, when set, equals the server in the stored SMTP
 * credentials.
 */
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Services
{
    public class FeatureManager : IFeatureManager
    {
        private readonly ICredentialStore _credentialStore;
        private readonly FeatureToggles _features;
        private readonly DeviceOS _deviceOs;

        public FeatureManager(IResourceLoader resourceLoader, IDeviceSettings deviceSettings, ICredentialStore credentialStore)
        {
            _credentialStore = credentialStore;
            _deviceOs = deviceSettings.GetDeviceOS();
            // If the loader returns null, a new default FeatureToggles is used instead.
            _features = resourceLoader.LoadJsonResourceFile<FeatureToggles>("Obrabex.Mobile.Mail.Common.FeatureToggles.json") ?? new FeatureToggles();
        }

        public async Task<bool> IsFeatureEnabled(string featureName)
        {
            if (_features.Features.Any(x => x.FeatureName == featureName))
            {
                var feature = _features.Features.First(x => x.FeatureName == featureName);
                // With no SMTP credentials stored, server is null, so a feature restricted to a
                // server reports false.
                var credentials = await _credentialStore.GetCredentials(Obrabex.Mobile.Common.Models.CredentialType.Smtp);
                var server = credentials?.Server;
                // Any OS other than iOS or Android falls through the switch and yields false.
                switch (_deviceOs)
                {
                    case DeviceOS.iOS:
                        return feature.Platform.iOS.Enabled && (string.IsNullOrEmpty(feature.Platform.iOS.Server) || server == feature.Platform.iOS.Server);
                    case DeviceOS.Android:
                        return feature.Platform.Android.Enabled && (string.IsNullOrEmpty(feature.Platform.Android.Server) || server == feature.Platform.Android.Server);
                }
            }

            return false;
        }
    }
}
