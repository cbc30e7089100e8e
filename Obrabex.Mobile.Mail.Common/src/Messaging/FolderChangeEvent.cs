using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// Messages of a folder were added, changed or removed.
    /// </summary>
    public class FolderChangeEvent : PubSubEvent<FolderChangeEventPayload>
    {
    }
}
