using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The folder menu has loaded and opens the folders that were left expanded.
    /// </summary>
    public class FolderExpandEvent : PubSubEvent
    {
    }
}
