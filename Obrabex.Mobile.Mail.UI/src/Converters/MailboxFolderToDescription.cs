using System;
using System.Globalization;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.UI.Localization;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The name shown for a folder (a menu item or the folder itself): the well-known folders by
    /// their localized kind, the others by their own display name. The Outbox kind, which the reader's
    /// Sent Packages folder shares, goes by its localized display name.
    /// </summary>
    public class MailboxFolderToDescription : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var folder = value is NavigationMenuItem item ? item.Folder : value as IMailboxFolder;
            if (folder == null)
            {
                return string.Empty;
            }

            switch (folder.Type)
            {
                case MailboxFolderType.Inbox:
                    return ResourceResolver.Current.Localize("Inbox");
                case MailboxFolderType.Drafts:
                    return ResourceResolver.Current.Localize("Drafts");
                case MailboxFolderType.SentItems:
                    return ResourceResolver.Current.Localize("Sent Items");
                case MailboxFolderType.Outbox:
                    return ResourceResolver.Current.Localize(folder.DisplayName);
                case MailboxFolderType.SentPackages:
                    return ResourceResolver.Current.Localize("Sent Packages");
                case MailboxFolderType.Deleted:
                    return ResourceResolver.Current.Localize("Deleted Items");
                default:
                    return folder.DisplayName;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
