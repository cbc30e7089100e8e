namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Navigation info of a page that can skip the biometric check of the app's root page.
    /// </summary>
    public interface ISkipBioCheckNavigationInfo
    {
        bool SkipRootBioCheck { get; set; }
    }
}
