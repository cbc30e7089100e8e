using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// Open the settings or developer tools page.
    /// </summary>
    public class OpenSettingsPageEvent : PubSubEvent<OpenSettingsPageEventPayload>
    {
    }
}
