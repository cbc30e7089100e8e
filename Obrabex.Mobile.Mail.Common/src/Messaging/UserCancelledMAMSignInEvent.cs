using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The user cancelled the app management sign-in.
    /// </summary>
    public class UserCancelledMAMSignInEvent : PubSubEvent
    {
    }
}
