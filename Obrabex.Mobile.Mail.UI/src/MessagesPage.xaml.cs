/*
 * Drives a mailbox folder's message list: the constructor builds per-kind cell templates and swipe
 * templates, and once a MessagesViewModel becomes the binding context the page wires view-model
 * events, list swipe events and the pull-to-refresh gesture to page state. A long press starts
 * multi-select, and changes to the view model's SelectedItems collection then swap the iOS toolbar
 * between a compose item and the mark, move and delete items built by RegisterToolbarItems, and
 * recompute MarkRead. The _swiping flag, kept in step by list swipe events, lets the pull handler
 * cancel a refresh that starts mid-swipe. ClearSelectedMessages undoes a selection for the back
 * button and is also handed out as ClearSelected.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.ViewModels;
using Obrabex.Mobile.Mail.ViewModels.Models;
using Prism.Events;
using Syncfusion.ListView.XForms;
using Syncfusion.SfPullToRefresh.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class MessagesPage : MessagesContentPage
    {
        /// <summary>
        /// Not built by RegisterToolbarItems: captured from the first toolbar item when
        /// multi-select begins on iOS, and put back when the selection empties.
        /// </summary>
        private ToolbarItem _composeToolbarItem;
        /// <summary>
        /// Delete, move and mark items are created by RegisterToolbarItems on each binding-context
        /// change and are shown only while items are selected on iOS.
        /// </summary>
        private ToolbarItem _deleteToolbarItem;
        private ToolbarItem _moveToolbarItem;
        private ToolbarItem _markToolbarItem;

        /// <summary>
        /// True from a list Swiping event until the matching SwipeReset or SwipeEnded;
        /// PullToRefreshOnPulling cancels pulls while it is set.
        /// </summary>
        private bool _swiping;

        public MessagesPage()
        {
            InitializeComponent();
            AddRefreshTrigger();
            // Inbox and read messages share one cell template instance, which gets the page as a
            // parent value; drafts get their own template, also built with the page.
            var cellTemplate = new DataTemplate(new MessageCellTemplate { parentValues = new object[] { this } }.LoadDataTemplate);
            MessageList.ItemTemplate = new MailItemTemplateSelector
            {
                InboxTemplate = cellTemplate,
                ReadTemplate = cellTemplate,
                DraftTemplate = new DataTemplate(new MessageItemTemplate(this).LoadDataTemplate),
                OutboxTemplate = CreateMessageTemplate(),
                ExternalTemplate = new DataTemplate(LoadDataTemplate)
            };
            // Right swipe reveals the action template, which also receives the page; left swipe
            // uses the template from CreateDeleteSwipeTemplate.
            MessageList.RightSwipeTemplate = new DataTemplate(new SwipeActionsTemplate { parentValues = new object[] { this } }.LoadDataTemplate);
            MessageList.LeftSwipeTemplate = CreateDeleteSwipeTemplate();
            Xamarin.Forms.NavigationPage.SetHasBackButton(this, true);
            // An empty title makes the back button of pages pushed on top of this one show no
            // text.
            Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, string.Empty);

            // Watches the empty-state view so the safe area can follow its visibility.
            MessageEmptyState.PropertyChanged += MessageEmptyStateOnPropertyChanged;
        }

        protected override bool OnBackButtonPressed()
        {
            // With a selection active, back clears the selection and consumes the press; only a
            // press with nothing selected navigates back.
            if (MessageList.SelectedItems.Count > 0)
            {
                ClearSelectedMessages();
                return true;
            }

            return base.OnBackButtonPressed();
        }

        private void MessageEmptyStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Xamarin.Forms.VisualElement.IsVisible))
            {
                // Drafts folder only: the safe area is off while the empty state shows and back on
                // when it hides.
                if (BindingContext is MessagesViewModel vm && vm.Folder.Type == MailboxFolderType.Drafts)
                {
                    On<iOS>().SetUseSafeArea(!MessageEmptyState.IsVisible);
                }
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (BindingContext is MessagesViewModel vm)
            {
                // Lets other parts of the app reset open swipes through the event aggregator; this
                // path passes true, while the return to Idle below passes false.
                vm.EventAggregator.GetEvent<ResetSwipeEvent>().Subscribe(() => { MessageList.ResetSwipe(true); });

                vm.PropertyChanged += (sender, e) =>
                {
                    // Recomputed on every view-model property change, not only when MessageType
                    // changes; drafts, outbox and unread views cannot move messages.
                    CanMove = vm.MessageType != MessageType.Drafts &&
                              vm.MessageType != MessageType.Outbox &&
                              !(vm.MessageType == MessageType.Unread);

                    // Once an operation brings the page back to Idle, any swipe still open is
                    // reset.
                    if (e.PropertyName == nameof(vm.MessagePageState) && vm.MessagePageState == MessagePageState.Idle)
                    {
                        MessageList?.ResetSwipe(false);
                    }
                };

                RegisterToolbarItems();

                // Selection is observed on the view model's collection, so the toolbar and
                // MarkRead follow view-model state rather than list-control events.
                vm.SelectedItems.CollectionChanged += MessageList_OnSelectionChanged;
                MessageList.Swiping += (sender, e) => _swiping = true;
                MessageList.SwipeReset += (sender, e) => _swiping = false;
                MessageList.SwipeEnded += (sender, e) => _swiping = false;
                PullToRefresh.Pulling += PullToRefreshOnPulling;

                // Clearing runs locally, while delete, move and mark go straight to the view
                // model's commands with a null parameter.
                ClearSelected = ClearSelectedMessages;

                DeleteItems = () => vm.DeleteCommand.Execute(null);
                MoveItems = () => vm.MoveCommand.Execute(null);
                MarkItems = () => vm.MarkEmailCommand.Execute(null);
            }
        }

        private void PullToRefreshOnPulling(object sender, PullingEventArgs e)
        {
            // Cancelling keeps a refresh from starting while a row is being swiped.
            if (_swiping)
            {
                e.Cancel = true;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reapplies the Drafts safe-area rule, because the empty state may already be visible
            // and so raise no IsVisible change.
            if (MessageEmptyState.IsVisible)
            {
                if (BindingContext is MessagesViewModel vm && vm.Folder.Type == MailboxFolderType.Drafts)
                {
                    On<iOS>().SetUseSafeArea(false);
                }
            }
        }

        private void ClearSelectedMessages()
        {
            if (BindingContext is MessagesViewModel vm)
            {
                // Each item's IsSelected flag is reset before the collection is emptied, because
                // clearing the collection alone leaves the flags set on the items.
                MultiSelect = false;
                foreach (var item in vm.SelectedItems.Cast<MessageListItemViewModel>())
                {
                    item.IsSelected = false;
                }

                vm.SelectedItems.Clear();
            }
        }

        private void MessageList_OnSelectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // Toolbar swapping runs only on iOS; the MarkRead update below runs on every platform.
            if (BindingContext is MessagesViewModel vm && DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // Nothing selected puts compose back; the first selection in multi-select mode
                // replaces compose with the selection actions; a later selection change only
                // refreshes the mark item's text and icon.
                if (MessageList.SelectedItems.Count == 0)
                {
                    if (!ToolbarItems.Contains(_composeToolbarItem))
                    {
                        ToolbarItems.Remove(_markToolbarItem);
                        ToolbarItems.Remove(_deleteToolbarItem);
                        ToolbarItems.Remove(_moveToolbarItem);

                        ToolbarItems.Add(_composeToolbarItem);
                    }

                    MultiSelect = false;
                }
                else if (!ToolbarItems.Contains(_deleteToolbarItem) && MultiSelect)
                {
                    // Whatever is first in the toolbar at this moment is taken as the compose
                    // item, so the toolbar must hold it first when selection starts.
                    _composeToolbarItem = ToolbarItems.First();
                    ToolbarItems.Remove(_composeToolbarItem);

                    // Mark and move are left out for Drafts, Outbox and Unread, matching CanMove;
                    // delete is added in every case.
                    if (vm.MessageType != MessageType.Drafts && vm.MessageType != MessageType.Outbox && vm.MessageType != MessageType.Unread)
                    {
                        SetupMarkToolbarItem(_markToolbarItem);
                        ToolbarItems.Add(_markToolbarItem);
                        ToolbarItems.Add(_moveToolbarItem);
                    }

                    ToolbarItems.Add(_deleteToolbarItem);
                    TintIcons?.Invoke();
                }
                else if (ToolbarItems.Contains(_markToolbarItem))
                {
                    SetupMarkToolbarItem(ToolbarItems.Single(item => item == _markToolbarItem));
                    SetupMarkToolbarItem(_markToolbarItem);
                }
            }

            // MarkRead is true when at least one selected message is unread; with an empty
            // selection All returns true, so MarkRead becomes false.
            if (MessageList.SelectedItems.Cast<MessageListItemViewModel>().All(model => model.IsRead))
            {
                MarkRead = false;
            }
            else
            {
                MarkRead = true;
            }
        }

        /// <summary>
        /// Same rule as MarkRead: if every selected message is read the item offers Mark Unread,
        /// otherwise Mark Read.
        /// </summary>
        private void SetupMarkToolbarItem(ToolbarItem markToolbarItem)
        {
            if (MessageList.SelectedItems.Cast<MessageListItemViewModel>().All(model => model.IsRead))
            {
                markToolbarItem.Text = "Mark Unread";
                markToolbarItem.IconImageSource = ImageSource.FromFile("UnreadIconToolbar.png");
            }
            else
            {
                markToolbarItem.Text = "Mark Read";
                markToolbarItem.IconImageSource = ImageSource.FromFile("ReadIcon.png");
            }
        }

        /// <summary>
        /// The items bind straight to the view model's commands, so this must run once the context
        /// is a MessagesViewModel; with any other context the fields keep their earlier values.
        /// </summary>
        private void RegisterToolbarItems()
        {
            if (BindingContext is MessagesViewModel vm)
            {
                _deleteToolbarItem = new ToolbarItem
                {
                    Text = "Delete",
                    IconImageSource = new FileImageSource {File = "DeleteIcon.png"},
                    Command = vm.DeleteCommand,
                    IsDestructive = true,
                    Order = ToolbarItemOrder.Primary,
                    Priority = 0,
                    AutomationId = "a_MultiDelete"
                };

                _moveToolbarItem = new ToolbarItem
                {
                    Text = "Move Message",
                    IconImageSource = new FileImageSource {File = "MoveIcon.png"},
                    Command = vm.MoveCommand,
                    Order = ToolbarItemOrder.Primary,
                    Priority = 0,
                    AutomationId = "a_MultiMove"
                };

                _markToolbarItem = new ToolbarItem
                {
                    Text = "Mark Unread",
                    IconImageSource = new FileImageSource {File = "UnreadIcon.png"},
                    Command = vm.MarkEmailCommand,
                    Order = ToolbarItemOrder.Primary,
                    Priority = 0,
                    AutomationId = "a_MultiMark"
                };
            }
        }

        /// <summary>
        /// A long press turns on multi-select and toggles the held item's IsSelected, so holding a
        /// selected item deselects it.
        /// </summary>
        private void MessageList_OnItemHolding(object sender, ItemHoldingEventArgs e)
        {
            MultiSelect = true;

            if (e.ItemData is MessageListItemViewModel item)
            {
                item.IsSelected = !item.IsSelected;
            }
        }
    }
}
