/*
 * The folder tree of the flyout menu. InitializeAsync loads the folders of the mailbox named in
 * the MailboxNavigationInfo (the active one when it names none) and selects the inbox. Selecting a
 * folder closes the drawer and asks for its list: FolderSelectedEvent for a mail folder,
 * SentPackagesFolderSelectedEvent for sent packages. Refresh reloads the tree from the server and
 * keeps the selection; a cache cleared for this tree (CachedClearedEvent with its Id) reloads it and
 * opens the selected folder again. The settings buttons publish OpenSettingsPageEvent with the Id.
 * A node's sub folders load when the tree first expands it (LoadNodeCommand); the unread counts follow
 * reads (MailItemEvent) and folder changes (FolderChangeEvent).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Syncfusion.TreeView.Engine;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class FolderViewModel : ObrabexViewModelBase, IFolderViewModel
    {
        private readonly IMailboxProvider _mailboxProvider;
        private readonly IEventAggregator _eventAggregator;
        private IMailbox _mailbox;
        private NavigationMenuItem _inbox;
        private NavigationMenuItem _selectedItem;
        private bool _isRefreshing;

        public FolderViewModel(IMailboxProvider mailboxProvider, IEventAggregator eventAggregator, ILogger logger)
            : base(null, null, logger, null)
        {
            _mailboxProvider = mailboxProvider;
            _eventAggregator = eventAggregator;
            RefreshCommand = new DelegateCommand(async () => await Refresh());
            NodeExpandedCommand = new DelegateCommand<TreeViewNode>(node => ((NavigationMenuItem)node.Content).Folder.IsExpanded = true);
            NodeCollapsedCommand = new DelegateCommand<TreeViewNode>(node => ((NavigationMenuItem)node.Content).Folder.IsExpanded = false);
            LoadNodeCommand = new DelegateCommand<TreeViewNode>(async node => await LoadNode(node), node => ((NavigationMenuItem)node.Content).Folder.HasSubFolders);
            SettingsMenu = new DelegateCommand(() => OpenSettingsPage(false));
            DeveloperToolsPage = new DelegateCommand(() => OpenSettingsPage(true));
            _eventAggregator.GetEvent<CachedClearedEvent>().Subscribe(async id =>
            {
                if (id == Id)
                {
                    await Reload(true);
                }
            });
            _eventAggregator.GetEvent<MailItemEvent>().Subscribe(_ => UpdateDisplayCounts(), ThreadOption.UIThread);
            _eventAggregator.GetEvent<FolderChangeEvent>().Subscribe(_ => UpdateDisplayCounts(), ThreadOption.UIThread);
        }

        public event EventHandler CloseDraw;

        public string Id { get; } = Guid.NewGuid().ToString();

        public ObservableCollection<NavigationMenuItem> MenuItems { get; } = new ObservableCollection<NavigationMenuItem>();

        public NavigationMenuItem Inbox
        {
            get => _inbox;
            private set => SetProperty(ref _inbox, value);
        }

        public MenuNavigationInfo InboxNavInfo => Inbox == null ? null : new MenuNavigationInfo(_mailbox, Inbox);

        public MenuNavigationInfo SelectedFolderNavInfo => SelectedItem == null ? null : new MenuNavigationInfo(_mailbox, SelectedItem);

        public NavigationMenuItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (value == null || !Select(value))
                {
                    return;
                }

                CloseDraw?.Invoke(this, EventArgs.Empty);
                if (value.Type == MailboxFolderType.SentPackages)
                {
                    _eventAggregator.GetEvent<SentPackagesFolderSelectedEvent>().Publish();
                }
                else
                {
                    _eventAggregator.GetEvent<FolderSelectedEvent>().Publish(SelectedFolderNavInfo);
                }
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            private set => SetProperty(ref _isRefreshing, value);
        }

#if DEVTOOLS
        public bool IsDevToolsVisible => true;
#else
        public bool IsDevToolsVisible => false;
#endif

        public ICommand RefreshCommand { get; }

        public ICommand NodeExpandedCommand { get; }

        public ICommand NodeCollapsedCommand { get; }

        public ICommand LoadNodeCommand { get; }

        public ICommand SettingsMenu { get; }

        public ICommand DeveloperToolsPage { get; }

        public async Task InitializeAsync(INavigationParameters parameters)
        {
            _mailbox = GetParameter<MailboxNavigationInfo>(parameters)?.Mailbox ?? _mailboxProvider.GetActiveMailbox();
            await LoadFolders(false);
            SelectedItem = Inbox;
            _eventAggregator.GetEvent<FolderExpandEvent>().Publish();
        }

        private async Task Refresh()
        {
            IsRefreshing = true;
            try
            {
                await Reload(false);
            }
            catch (Exception e)
            {
                Logger.LogWarning(CoreLoggingEventCodes.SyncFailed, e, "Failed refreshing the folder list.");
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        // Reloads the tree from the server and selects the folder that was selected, else the inbox.
        private async Task Reload(bool reopen)
        {
            var selectedId = SelectedItem?.Id;
            await LoadFolders(true);
            var item = AllItems(MenuItems).FirstOrDefault(i => i.Id == selectedId) ?? Inbox;
            _selectedItem = null;
            if (reopen)
            {
                SelectedItem = item;
            }
            else if (item != null)
            {
                Select(item);
            }
        }

        private bool Select(NavigationMenuItem item)
        {
            var previous = _selectedItem;
            if (!SetProperty(ref _selectedItem, item, nameof(SelectedItem)))
            {
                return false;
            }

            if (previous != null)
            {
                previous.Selected = false;
            }

            item.Selected = true;
            return true;
        }

        private async Task LoadFolders(bool ignoreCache)
        {
            var items = new List<NavigationMenuItem>();
            foreach (var folder in (await _mailbox.GetRootFolders(ignoreCache)).OrderBy(f => f.Type))
            {
                items.Add(await CreateMenuItem(folder, 0, ignoreCache));
            }

            MenuItems.Clear();
            foreach (var item in items)
            {
                MenuItems.Add(item);
            }

            Inbox = items.FirstOrDefault(i => i.Type == MailboxFolderType.Inbox) ?? items.FirstOrDefault();
        }

        // The tree asks for a node's sub folders when it is first expanded: from the cache, else from the server.
        private async Task LoadNode(TreeViewNode node)
        {
            var item = (NavigationMenuItem)node.Content;
            try
            {
                if (!item.SubMenuItems.Any())
                {
                    foreach (var subFolder in await item.Folder.GetSubFolders(true))
                    {
                        item.SubMenuItems.Add(await CreateMenuItem(subFolder, item.Depth + 1, false));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(CoreLoggingEventCodes.SyncFailed, e, "Failed loading the sub folders.");
            }

            node.PopulateChildNodes(item.SubMenuItems);
        }

        private static async Task<NavigationMenuItem> CreateMenuItem(IMailboxFolder folder, int depth, bool ignoreCache)
        {
            var item = new NavigationMenuItem(folder, folder.Id, depth);
            if (folder.HasSubFolders)
            {
                foreach (var subFolder in await folder.GetSubFolders(ignoreCache))
                {
                    item.SubMenuItems.Add(await CreateMenuItem(subFolder, depth + 1, ignoreCache));
                }
            }

            return item;
        }

        private void UpdateDisplayCounts()
        {
            foreach (var item in AllItems(MenuItems))
            {
                item.UpdateDisplayCount();
            }
        }

        private static IEnumerable<NavigationMenuItem> AllItems(IEnumerable<NavigationMenuItem> items)
            => items.SelectMany(i => new[] { i }.Concat(AllItems(i.SubMenuItems)));

        private void OpenSettingsPage(bool developerPage)
        {
            CloseDraw?.Invoke(this, EventArgs.Empty);
            _eventAggregator.GetEvent<OpenSettingsPageEvent>().Publish(new OpenSettingsPageEventPayload(Id, developerPage));
        }
    }
}
