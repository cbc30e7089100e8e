/*
 * Navigation data for the identity page: optional credentials, auth flags (None by default) and an
 * untyped hint, all fixed at construction.
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class ObrabexIdentityNavigationInfo
    {
        public ObrabexIdentityNavigationInfo(Credentials credentials = null, AuthFlags authFlags = AuthFlags.None, object hint = null)
        {
            Credentials = credentials;
            AuthFlags = authFlags;
            Hint = hint;
        }

        public Credentials Credentials { get; }

        public AuthFlags AuthFlags { get; }

        public object Hint { get; }
    }
}
