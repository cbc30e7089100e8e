/*
 * Event codes of Microsoft sign-in failures, carried by MSALAuthenticationException.
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Exceptions
{
    public static class MSALAuthenticationEventCodes
    {
        public static readonly EventCode UserCancelledAuthentication = (EventCode)13100;
        public static readonly EventCode UserInteractionRequired = (EventCode)13101;
        public static readonly EventCode AuthenticationFailed = (EventCode)13102;
    }
}
