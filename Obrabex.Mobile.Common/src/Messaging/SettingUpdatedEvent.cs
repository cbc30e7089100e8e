/*
 * Published with the key of a device setting each time that setting is written.
 */
using Prism.Events;

namespace Obrabex.Mobile.Common.Messaging
{
    public class SettingUpdatedEvent : PubSubEvent<string>
    {
    }
}
