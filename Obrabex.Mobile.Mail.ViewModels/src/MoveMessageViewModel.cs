/*
 * Lets the user pick a destination folder for moving messages, shown as a flattened folder tree.
 * Initialize reads the mailbox and current folder from the navigation info, then loads the root
 * folders in the background and walks each kept subtree depth-first, adding one menu item per
 * folder with its depth. The confirm command requires a selected folder that differs from the
 * current one, then navigates back with a move result carrying that folder and the message ids,
 * and raises CloseDraw. Cancel only raises CloseDraw.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Prism.Commands;
using Prism.Navigation;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class MoveMessageViewModel : ObrabexInitViewModel<MoveMessageNavigationInfo>, INavigationDrawEvents
    {
        readonly INavigationService _navigationService;
        readonly IDeviceServices _deviceServices;
        readonly IStringLocalizer _localizer;
        IMailbox? _mailbox;
        /// <summary>
        /// Id of the folder the messages are in now; the confirm command rejects it as a
        /// destination.
        /// </summary>
        string? _disabledFolderId;

        public event EventHandler? CloseDraw;

        public ObrabexObservableCollection<NavigationMenuItem> MenuItems { get; } = new ObrabexObservableCollection<NavigationMenuItem>();

        readonly DelegateCommand _getFolderCommand;
        readonly DelegateCommand _cancelMoveCommand;
        NavigationMenuItem? _selectedMenuItem;

        public MoveMessageViewModel(
            INavigationService navigationService,
            IDeviceServices deviceServices,
            IStringLocalizer localizer)
        {
            _navigationService = navigationService;
            _deviceServices = deviceServices;
            _localizer = localizer;

            // Cancel does not navigate; it only raises CloseDraw.
            _cancelMoveCommand = new DelegateCommand(() => CloseDraw?.Invoke(this, EventArgs.Empty));
            _getFolderCommand = new DelegateCommand(async () =>
            {
                // Each failed check shows an alert and returns without navigating or closing.
                if (SelectedItem == null)
                {
                    _deviceServices.Messaging.ShowAlert(_localizer.Localize("Select destination"), _localizer.Localize("Please select a destination folder to move the message to."), new AlertAction(_localizer.Localize("Dismiss")));
                    return;
                }
                else if (SelectedItem.Id == _disabledFolderId)
                {
                    _deviceServices.Messaging.ShowAlert(_localizer.Localize("Cannot move to same folder"), _localizer.Localize("Message is already in the currently selected folder."), new AlertAction(_localizer.Localize("OK"), ActionType.Positive));
                    return;
                }

                var result = new MessagesNavigationResult(new MoveMessageNavigationResult(SelectedItem.Folder, NavInfo.MessageIds));
                // Going back is awaited before CloseDraw is raised, so the event fires only after
                // the navigation call has completed.
                await _navigationService.GoBackAsync(CreateNavBackParams(result));
                CloseDraw?.Invoke(this, EventArgs.Empty);
            });
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);

            // Assigned before the background task starts, because the task reads _mailbox.
            _mailbox = NavInfo.Mailbox;
            _disabledFolderId = NavInfo.CurrentFolderId;

            ObrabexNotifyTask.Create(async () =>
            {
                // Root folders may come from cache, while subfolders are always fetched with
                // ignoreCache true.
                var folders = (await _mailbox.GetRootFolders(ignoreCache: false)).ToArray();

                // create all root folders
                foreach (var folder in folders.OrderBy(x => x.Type))
                {
                    // Skipping a root here also skips its whole subtree, because recursion starts
                    // only from roots that pass this check.
                    if (folder.Type == MailboxFolderType.Archive || folder.Type == MailboxFolderType.Recoverable)
                    {
                        continue;
                    }

                    await createRecursive(folder);
                }
            }, null);
        }

        async System.Threading.Tasks.Task createRecursive(IMailboxFolder folder, int depth = 0)
        {
            // The parent is added before its children, so the list is in depth-first preorder. For
            // example, a root at depth 0 is followed by its child at depth 1 and that child's
            // child at depth 2, before the next root.
            MenuItems.Add(new NavigationMenuItem(folder, folder.Id, depth, isEnabled: false));

            var childFolders = await folder.GetSubFolders(ignoreCache: true);
            foreach (var childFolder in childFolders)
            {
                await createRecursive(childFolder, depth + 1);
            }
        }

        public NavigationMenuItem? SelectedItem
        {
            get => _selectedMenuItem;
            set
            {
                // Assigning the current item again does nothing. Otherwise the old item's Selected
                // flag is cleared, the new value is stored, and it is marked Selected. Assigning
                // null leaves nothing selected.
                if (_selectedMenuItem != value)
                {
                    if (_selectedMenuItem != null)
                    {
                        _selectedMenuItem.Selected = false;
                    }

                    SetProperty(ref _selectedMenuItem, value);

                    if (_selectedMenuItem != null)
                    {
                        _selectedMenuItem.Selected = true;
                    }
                }
            }
        }

        public ICommand GetFolderCommand => _getFolderCommand;
        public ICommand CancelCommand => _cancelMoveCommand;
    }
}
