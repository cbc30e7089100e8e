using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The sent packages folder was picked in the folder menu.
    /// </summary>
    public class SentPackagesFolderSelectedEvent : PubSubEvent
    {
    }
}
