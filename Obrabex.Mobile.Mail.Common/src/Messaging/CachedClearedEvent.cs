using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The message cache was cleared; the payload names the folder menu that asked.
    /// </summary>
    public class CachedClearedEvent : PubSubEvent<string>
    {
    }
}
