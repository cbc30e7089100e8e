/*
 * Picks a bundled icon file for a folder by its type; it takes either a navigation menu item,
 * whose Folder is used, or the folder itself, and converts one way only.
 */
using System;
using System.Globalization;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The icon of a folder (a menu item or the folder itself) by its kind.
    /// </summary>
    public class MailboxFolderToTypeImage : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other value, or a menu item without a folder, leaves folder null.
            var folder = value is NavigationMenuItem item ? item.Folder : value as IMailboxFolder;
            // Switching on the nullable Type lets the null case catch a missing folder and return
            // no image, rather than the generic folder icon.
            switch (folder?.Type)
            {
                case MailboxFolderType.Inbox:
                    return ImageSource.FromFile("InboxIcon.png");
                case MailboxFolderType.Drafts:
                    return ImageSource.FromFile("DraftsIcon.png");
                case MailboxFolderType.SentItems:
                // Outbox shares the sent icon here, though MailboxFolderToDescription names it by
                // its own display name.
                case MailboxFolderType.Outbox:
                    return ImageSource.FromFile("SentIcon.png");
                case MailboxFolderType.SentPackages:
                    return ImageSource.FromFile("SentPackagesIcon.png");
                case MailboxFolderType.Deleted:
                    return ImageSource.FromFile("DeleteIcon.png");
                case null:
                    return null;
                // Any other type, Normal included, gets the generic folder icon.
                default:
                    return ImageSource.FromFile("FolderIcon.png");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
