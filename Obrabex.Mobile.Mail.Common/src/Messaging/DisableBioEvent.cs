using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// Biometric unlock has been turned off.
    /// </summary>
    public class DisableBioEvent : PubSubEvent
    {
    }
}
