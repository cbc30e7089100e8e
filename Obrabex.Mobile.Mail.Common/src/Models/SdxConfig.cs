namespace Obrabex.Mobile.Mail.Common.Models
{
    /// <summary>
    /// The app's build configuration, read from the embedded SdxConfig.json.
    /// </summary>
    public class SdxConfig
    {
    }
}
