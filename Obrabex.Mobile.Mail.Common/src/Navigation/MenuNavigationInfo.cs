using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Open the message list of the folder picked in the folder menu.
    /// </summary>
    public class MenuNavigationInfo
    {
        public MenuNavigationInfo(IMailbox mailbox, NavigationMenuItem menuItem)
        {
            Mailbox = mailbox;
            MenuItem = menuItem;
        }

        public IMailbox Mailbox { get; }

        public NavigationMenuItem MenuItem { get; }
    }
}
