/*
 * Menu entries form a tree, with each item holding its children in SubMenuItems. Listeners learn
 * of changes through PropertyChanged, which fires only for Selected and DisplayCount; IsEnabled
 * and IsFullMailbox change without any notice.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// A folder entry of the folder menu; Depth is its level in the folder tree. DisplayCount is the folder's
    /// unread count as of the last UpdateDisplayCount.
    /// </summary>
    public class NavigationMenuItem : INotifyPropertyChanged
    {
        private bool _selected;

        public NavigationMenuItem(IMailboxFolder folder, string id, int depth = 0, bool isEnabled = true)
        {
            Folder = folder;
            Id = id;
            Depth = depth;
            IsEnabled = isEnabled;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IMailboxFolder Folder { get; }

        public string Id { get; }

        public int Depth { get; }

        public bool IsEnabled { get; set; }

        public bool IsFullMailbox { get; set; }

        public string DisplayName => Folder?.DisplayName;

        /// <summary>
        /// An item without a folder counts as a Normal folder.
        /// </summary>
        public MailboxFolderType Type => Folder?.Type ?? MailboxFolderType.Normal;

        public int DisplayCount => Folder?.UnreadCount ?? 0;

        /// <summary>
        /// Only raises the change; the value is read from the folder each time DisplayCount is
        /// read, and it is 0 without a folder, so call this after the unread count changes.
        /// </summary>
        public void UpdateDisplayCount() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayCount)));

        public ObservableCollection<NavigationMenuItem> SubMenuItems { get; } = new ObservableCollection<NavigationMenuItem>();

        public bool Selected
        {
            get => _selected;
            set
            {
                // Raised only on a real change, so setting the same value twice notifies once.
                if (_selected != value)
                {
                    _selected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                }
            }
        }
    }
}
