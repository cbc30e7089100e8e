using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// Open the inbox (from a new-mail notification).
    /// </summary>
    public class OpenInboxEvent : PubSubEvent
    {
    }
}
