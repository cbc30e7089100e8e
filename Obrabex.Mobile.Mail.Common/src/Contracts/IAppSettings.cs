/*
 * Exposes the app version, a settable visibility flag and read-only SdxConfig settings.
 */
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IAppSettings
    {
        string GetAppVersion();
        bool IsAppVisible { get; set; }
        SdxConfig SdxConfig { get; }
    }
}
