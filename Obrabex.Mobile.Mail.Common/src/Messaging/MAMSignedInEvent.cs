using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The app management provider has signed the user in.
    /// </summary>
    public class MAMSignedInEvent : PubSubEvent
    {
    }
}
