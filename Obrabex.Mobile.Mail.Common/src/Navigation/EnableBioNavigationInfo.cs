/*
 * Carries the user name, password and server to the popup that turns on biometric sign-in, plus
 * the page and navigation info to continue with.
 */
namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class EnableBioNavigationInfo
    {
        public EnableBioNavigationInfo(string userName, string password, string server, string navigationPage, ISkipBioCheckNavigationInfo navigationInfo = null)
        {
            UserName = userName;
            Password = password;
            Server = server;
            NavigationPage = navigationPage;
            NavigationInfo = navigationInfo;
        }

        public string UserName { get; }

        /// <summary>
        /// The only settable member, so the password can be replaced or cleared after construction.
        /// </summary>
        public string Password { get; set; }

        public string Server { get; }

        /// <summary>
        /// The page to go on to once the popup closes.
        /// </summary>
        public string NavigationPage { get; }

        public ISkipBioCheckNavigationInfo NavigationInfo { get; }
    }
}
