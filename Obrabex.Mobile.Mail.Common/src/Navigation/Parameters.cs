namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Navigation names of pages.
    /// </summary>
    public static class Parameters
    {
        public const string NavigationPage = "NavigationPage";
        public const string ObrabexIdentityPage = "ObrabexIdentityPage";
    }
}
