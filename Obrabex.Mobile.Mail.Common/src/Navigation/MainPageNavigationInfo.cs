/*
 * Navigation data for the main page: an optional hint and auth flags, None by default, plus the
 * settable flag to skip the biometric check.
 */
namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class MainPageNavigationInfo : ISkipBioCheckNavigationInfo
    {
        public MainPageNavigationInfo(object hint = null, AuthFlags authFlags = AuthFlags.None)
        {
            Hint = hint;
            AuthFlags = authFlags;
        }

        public object Hint { get; }

        public AuthFlags AuthFlags { get; }

        public bool SkipRootBioCheck { get; set; }
    }
}
