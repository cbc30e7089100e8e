using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The app is about to restart.
    /// </summary>
    public class AppRestartingEvent : PubSubEvent
    {
    }
}
