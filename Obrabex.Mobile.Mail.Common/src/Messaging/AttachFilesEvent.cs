using Obrabex.Mobile.Mail.Common.Hints;
using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// Compose with files shared into the app while it runs.
    /// </summary>
    public class AttachFilesEvent : PubSubEvent<AttachFilesStartupHint>
    {
    }
}
