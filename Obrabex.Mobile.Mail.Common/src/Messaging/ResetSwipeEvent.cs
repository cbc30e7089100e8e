using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The message list closes any swiped item.
    /// </summary>
    public class ResetSwipeEvent : PubSubEvent
    {
    }
}
