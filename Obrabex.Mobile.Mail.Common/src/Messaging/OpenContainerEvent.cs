using Obrabex.Mobile.Mail.Common.Hints;
using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// Open a secure package while the app runs.
    /// </summary>
    public class OpenContainerEvent : PubSubEvent<OpenContainerStartupHint>
    {
    }
}
