using Obrabex.Mobile.Mail.Common.Navigation;
using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// A folder was picked in the folder menu.
    /// </summary>
    public class FolderSelectedEvent : PubSubEvent<MenuNavigationInfo>
    {
    }
}
