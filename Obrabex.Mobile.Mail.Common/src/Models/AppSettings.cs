/*
 * Holds app-wide settings: whether the app is visible, the SDX configuration loaded once from an
 * embedded JSON resource at construction, and the installed app version when a device platform is
 * known.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Xamarin.Essentials;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class AppSettings : IAppSettings
    {
        public bool IsAppVisible { get; set; } = true;

        public AppSettings(IResourceLoader resourceLoader)
        {
            // The nameof pieces join to "Obrabex.Mobile.Mail.Common.SdxConfig.json", so renaming
            // those namespaces changes the resource name looked up.
            SdxConfig = resourceLoader.LoadJsonResourceFile<SdxConfig>($"{nameof(Obrabex)}.{nameof(Mobile)}.{nameof(Mail)}.{nameof(Common)}.SdxConfig.json");
        }

        public string GetAppVersion()
        {
            // VersionTracking is only read when a device platform is detected; otherwise an empty
            // string is returned.
            if (DeviceInfo.Platform != DevicePlatform.Unknown)
            {
                return VersionTracking.CurrentVersion;
            }
            return string.Empty;
        }

        public SdxConfig SdxConfig { get; }
    }
}
