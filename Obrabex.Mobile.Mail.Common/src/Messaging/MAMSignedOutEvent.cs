using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The app management provider has signed the user out.
    /// </summary>
    public class MAMSignedOutEvent : PubSubEvent
    {
    }
}
