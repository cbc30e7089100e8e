using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// Biometric unlock has been turned on.
    /// </summary>
    public class EnabledBioEvent : PubSubEvent
    {
    }
}
