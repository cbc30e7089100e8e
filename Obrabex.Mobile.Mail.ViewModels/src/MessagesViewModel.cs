/*
 * Drives a message list page for one mailbox folder. It loads pages of messages from the folder
 * into an infinite-scroll collection and keeps that list current from folder-change, read/unread
 * and cache-cleared events. It also runs search, compose, open, move, delete and mark actions. A
 * single MessagePageState value, together with the previous state that its setter records, gates
 * the commands and decides which state each operation returns to. InitializeAsync sets the folder
 * first; OnNavigatedTo then loads the first page through InitializeData, or, on back navigation,
 * applies the move and delete results from the pages it opened. A static semaphore keeps initial
 * loading and change syncing from rebuilding the list at the same time, and Destroy releases the
 * event subscriptions taken at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials.Interfaces;
using Prism.AppModel;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Obrabex.Mobile.Mail.ViewModels.Models;
using Syncfusion.ListView.XForms;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// ToViewModel hands this instance to every list item as its mark, delete, move and retry
    /// handler. That is why MarkItem, RemoveItem, MoveItem and RetryItem are public and take only a
    /// message id.
    /// </summary>
    public class MessagesViewModel : ObrabexAsyncNavViewModel<MenuNavigationInfo, MessagesNavigationResult>,
    IContextActionHandler<string>, IPageLifecycleAware, IDestructible
    {
        /// <summary>
        /// Used both as an alert title and as the offline alert text in the single and multiple
        /// delete failure paths.
        /// </summary>
        private const string DeleteFailTitle = "Failed to Delete Message";
        private readonly IAnalyticsService _analyticsService;
        private readonly IChangeLogProvider _changeLogProvider;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Cancelled only in Destroy.
        /// </summary>
        private readonly CancellationTokenSource _folderOpenTokenSource;
        private readonly IMailLifetime _mailLifetime;
        private readonly IMainThread _mainThread;
        /// <summary>
        /// Page size for folder paging, used by the first load, by LoadMore and by ResetSearch; it
        /// defaults to 20 through the constructor.
        /// </summary>
        private readonly int _pageSize;
        private readonly IEsiTokenService _tokenService;

        /// <summary>
        /// Static, so one semaphore is shared by every instance of this view model; InitializeData
        /// and SyncChanges both wait on it, so a first-page load and a change sync never interleave
        /// their edits to Items.
        /// </summary>
        private static readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);

        private bool _isOnline = true;
        private SubscriptionToken _cachedClearedEventToken;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _composeCommand;
        private DelegateCommand _deleteCommand;
        private string _displayName;
        private IMailboxFolder _folder;
        private bool _hasItems;
        private string _id;
        /// <summary>
        /// Set when InitializeData fails with anything other than a credential error; OnAppearing
        /// turns it into an alert and then clears it, so each failure is reported once.
        /// </summary>
        private Exception _initalizeException;
        /// <summary>
        /// Folder name captured at navigation; DoSearch replaces DisplayName with a search title
        /// and ResetSearch restores it from here.
        /// </summary>
        private string _initialDisplayName;
        private DelegateCommand _intuneEnrollCommand;
        private SubscriptionToken _intuneSignInEvent;
        private bool _isMailboxSearchable;
        /// <summary>
        /// Replaced at the start of every non-search LoadMore; InitializeAsync and
        /// FolderChangeEventHandler cancel it so a page still being added stops inserting items
        /// into a list that is being replaced.
        /// </summary>
        private CancellationTokenSource _loadMoreCancellationToken;
        private DelegateCommand _loadMoreCommand;
        private IMailbox _mailbox;
        private SubscriptionToken _mailItemEventToken;
        private MessagePageState _messagePageState;
        private MessageType _messageType;
        private DelegateCommand _moveCommand;
        private bool _multiSelect;
        private ObservableCollection<object> _selectedItems = new ObservableCollection<object>();
        private bool _offlineSearchResults;
        private bool _willAccountDelete;
        private DelegateCommand<ItemTappedEventArgs> _openMessageCommand;
        private MessageListItemViewModel _openMessageListItem;
        /// <summary>
        /// Written by the MessagePageState setter before every assignment, even when the value does
        /// not change; PreviousOrDefaultState reads it to pick the state to return to.
        /// </summary>
        private MessagePageState _previousMessagePageState;
        private DelegateCommand _refreshCommand;
        private DelegateCommand _searchCommand;
        private string _searchTerm;
        private MessageListItemViewModel _selected;
        private SubscriptionToken _settingsSubscriptionToken;
        private SubscriptionToken _syncToken;
        /// <summary>
        /// Starts at MinValue so the first load-more passes the 300 ms spacing check in CanLoadMore
        /// immediately.
        /// </summary>
        private DateTime _lastLoadMore = DateTime.MinValue;
        /// <summary>
        /// Last mailbox search page. In the Search state its HasMoreResults decides CanLoadMore,
        /// and its OfflineSearch flag is passed to the next SearchMore call so later pages come
        /// from the same source.
        /// </summary>
        private MailboxSearchResult _searchResult;
        /// <summary>
        /// Created per search; ResetSearch and InitializeAsync cancel it so results that arrive
        /// late are dropped instead of replacing the restored list.
        /// </summary>
        private CancellationTokenSource _searchCancellationToken;
        private DelegateCommand _markEmailCommand;
        private string _footerMessage;
        /// <summary>
        /// Result count for the single, non-paged folder search used by the direct mailbox type.
        /// </summary>
        private const int ReaderSearchPageSize = 20;
        /// <summary>
        /// Page size for mailbox searches, which SearchMore pages through using Items.Count as the
        /// offset.
        /// </summary>
        private const int MailboxSearchPageSize = 10;

        public MessagesViewModel(ILogger logging,
        IEventAggregator eventAggregator,
        INavigationService navigationService,
        IStringLocalizer localizer,
        IDeviceServices deviceServices,
        IMailLifetime mailLifetime,
        IEsiTokenService tokenService,
        IAnalyticsService analyticsService,
        IMainThread mainThread,
        IChangeLogProvider changeLogProvider,
        int pageSize = 20) : base(navigationService, deviceServices, logging, localizer)
        {
            // A pageSize of 20 means each folder request asks for 20 messages starting at the
            // current item count.
            _pageSize = pageSize;
            _eventAggregator = eventAggregator;
            _mailLifetime = mailLifetime;
            _tokenService = tokenService;
            _analyticsService = analyticsService;
            _mainThread = mainThread;
            _changeLogProvider = changeLogProvider;
            _folderOpenTokenSource = new CancellationTokenSource();
            // Every app resume triggers a silent sync of the current folder; Destroy removes this
            // handler.
            _mailLifetime.AppOpened += OnLifetimeChanged;
            // Items must exist before ConfigureCommands, because the load-more command takes its
            // can-execute delegate from Items.OnCanLoadMore.
            Items = new InfiniteScrollCollection<MessageListItemViewModel> { OnCanLoadMore = CanLoadMore };
            // Event subscriptions are stored in token fields so Destroy can unsubscribe each of
            // them.
            ConfigureEvents();
            ConfigureCommands();
            // Any add, remove or reset of Items recomputes HasItems (which also raises
            // IsSearchable and IsEmpty) and re-queries the load-more command, since CanLoadMore
            // compares Items.Count with the folder total.
            Items.CollectionChanged += async (o, e) =>
            {
                HasItems = Items.Count > 0;
                _loadMoreCommand.RaiseCanExecuteChanged();
            };

            // Failures raised by the collection's own load-more path show an offline-style alert.
            Items.OnError = (e) =>
            {
                DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localize("Failed to load more messages"));
            };
        }

        /// <summary>
        /// Exposed so the view can publish and subscribe to the same aggregator this view model
        /// uses.
        /// </summary>
        public IEventAggregator EventAggregator => _eventAggregator;

        public ICommand CancelSearch => _cancelCommand;

        public ICommand Compose => _composeCommand;

        public ICommand DeleteCommand => _deleteCommand;

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public IMailboxFolder Folder
        {
            get => _folder;
            set => SetProperty(ref _folder, value);
        }

        /// <summary>
        /// IsSearchable and IsEmpty both depend on HasItems, so their change notifications are
        /// raised on every set, even when the value is unchanged.
        /// </summary>
        public bool HasItems
        {
            get => _hasItems;
            set
            {
                SetProperty(ref _hasItems, value);
                RaisePropertyChanged(nameof(IsSearchable));
                RaisePropertyChanged(nameof(IsEmpty));
            }
        }

        public string Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public string FooterMessage
        {
            get => _footerMessage;
            set => SetProperty(ref _footerMessage, value);
        }

        public ICommand IntuneEnrollCommand => _intuneEnrollCommand;
        /// <summary>
        /// Computed on each read; the HasItems and MessagePageState setters raise its change
        /// notification.
        /// </summary>
        public bool IsEmpty => ShowEmptyState();

        /// <summary>
        /// IsSearchable depends on this flag, so its notification is raised alongside.
        /// </summary>
        public bool IsMailboxSearchable
        {
            get => _isMailboxSearchable;
            set
            {
                SetProperty(ref _isMailboxSearchable, value);
                RaisePropertyChanged(nameof(IsSearchable));
            }
        }

        /// <summary>
        /// Search stays available while results are shown. Otherwise the mailbox must support
        /// search and either have items or be one of the two switch mailbox types, which may search
        /// an empty folder. CanSearch applies the same rule to the search command.
        /// </summary>
        public bool IsSearchable => MessagePageState == MessagePageState.Search ||
                              (IsMailboxSearchable && (HasItems || DeviceServices.Settings.GetMailboxType() == MailboxType.ObrabexSwitchBusiness || DeviceServices.Settings.GetMailboxType() == MailboxType.ObrabexSwitchBYOD));

        public InfiniteScrollCollection<MessageListItemViewModel> Items { get; }
        public ICommand LoadMoreCommand => _loadMoreCommand;

        /// <summary>
        /// The previous value is captured before SetProperty, so it is overwritten even when the
        /// new value equals the current one; setting Search twice, for example, leaves both current
        /// and previous as Search.
        /// </summary>
        public MessagePageState MessagePageState
        {
            get => _messagePageState;
            set
            {
                _previousMessagePageState = _messagePageState;
                // The callback runs only when the value actually changes, logging it and
                // refreshing the two state-dependent properties.
                SetProperty(ref _messagePageState, value, () =>
                {
                    Logger.LogDebug(EventCode.ViewModelProperty, "MessagePageState = " + value);
                    RaisePropertyChanged(nameof(IsEmpty));
                    RaisePropertyChanged(nameof(IsSearchable));
                });
            }
        }

        public MessageType MessageType
        {
            get => _messageType;
            set => SetProperty(ref _messageType, value);
        }

        public ICommand MarkEmailCommand => _markEmailCommand;
        public ICommand MoveCommand => _moveCommand;

        /// <summary>
        /// Only an actual change reaches SetProperty and raises a notification.
        /// </summary>
        public bool MultiSelect
        {
            get => _multiSelect;
            set
            {
                if (_multiSelect != value)
                {
                    SetProperty(ref _multiSelect, value);
                }
            }
        }

        public bool WillAccountDelete
        {
            get => _willAccountDelete;
            set => SetProperty(ref _willAccountDelete, value);
        }

        public bool OfflineSearchResults
        {
            get => _offlineSearchResults;
            set => SetProperty(ref _offlineSearchResults, value);
        }

        /// <summary>
        /// Changes go through SetProperty, but OnDisappearing and OpenSelectedMessage write the
        /// backing field directly, so those updates raise no notification.
        /// </summary>
        public MessageListItemViewModel OpenItem
        {
            get => _openMessageListItem;
            set
            {
                if (_openMessageListItem != value)
                {
                    SetProperty(ref _openMessageListItem, value);
                }

            }
        }

        public ICommand OpenMessageCommand => _openMessageCommand;
        public ICommand Refresh => _refreshCommand;
        public ICommand Search => _searchCommand;

        public string SearchTerm
        {
            get => _searchTerm;
            set => SetProperty(ref _searchTerm, value);
        }

        /// <summary>
        /// Keeps the IsSelected flag in step with the single selection: the old item is unflagged
        /// before the swap and the new one flagged after it, so at most one item is flagged through
        /// this property.
        /// </summary>
        public MessageListItemViewModel SelectedItem
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    if (_selected != null)
                    {
                        _selected.IsSelected = false;
                    }

                    SetProperty(ref _selected, value, () =>
                    {
                        if (_selected != null)
                        {
                            _selected.IsSelected = true;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Holds objects because the list control binds it directly; every command casts its
        /// contents to MessageListItemViewModel.
        /// </summary>
        public ObservableCollection<object> SelectedItems
        {
            get => _selectedItems;
            set => SetProperty(ref _selectedItems, value);
        }

        /// <summary>
        /// Unsubscribes all five aggregator events and the app-resume handler so none of them runs
        /// on this page after it is destroyed.
        /// </summary>
        public void Destroy()
        {
            _folderOpenTokenSource.Cancel();
            _eventAggregator.GetEvent<FolderChangeEvent>().Unsubscribe(_syncToken);
            _eventAggregator.GetEvent<CachedClearedEvent>().Unsubscribe(_cachedClearedEventToken);
            _eventAggregator.GetEvent<MailItemEvent>().Unsubscribe(_mailItemEventToken);
            _eventAggregator.GetEvent<OpenSettingsPageEvent>().Unsubscribe(_settingsSubscriptionToken);
            _eventAggregator.GetEvent<MAMSignedInEvent>().Unsubscribe(_intuneSignInEvent);

            _mailLifetime.AppOpened -= OnLifetimeChanged;
        }

        /// <summary>
        /// Reports a load failure that InitializeData recorded while the page was not yet visible,
        /// chosen by exception type: a missing folder also empties the list, a connection failure
        /// shows the offline alert, and anything else shows a generic failure.
        /// </summary>
        public void OnAppearing()
        {
            if (_initalizeException != null)
            {
                switch (_initalizeException)
                {
                    case NotFoundException _:
                        DisplayLoadFailedAlert(Localize("Folder not found"),
                           Localize("Folder refresh failed. It could not be found on the server."));
                        Items.Clear();
                        break;

                    case ConnectionException _:
                        DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localize("Unable to update"));
                        break;

                    default:
                        DisplayLoadFailedAlert(Localize("Load failed"), Localize("Unable to load folder at this time. Please try again later."));
                        break;
                }

                _initalizeException = null;
            }
        }

        /// <summary>
        /// Clearing the open item lets the same message be opened again when the page comes back,
        /// since OpenSelectedMessage ignores a tap on the message already open.
        /// </summary>
        public void OnDisappearing()
        {
            _openMessageListItem = null;
        }

        private void ConfigureEvents()
        {
            // The settings page is opened from here when another part of the app publishes the
            // event.
            _settingsSubscriptionToken = _eventAggregator.GetEvent<OpenSettingsPageEvent>().Subscribe(OpenSettingsPage);
            // After a cache clear the list goes back to Loading and empties, but only when it had
            // items; the handler runs on the UI thread because it changes bound state.
            _cachedClearedEventToken = _eventAggregator.GetEvent<CachedClearedEvent>().Subscribe((payload) =>
            {
                if (HasItems)
                {
                    MessagePageState = MessagePageState.Loading;
                    Items.Clear();
                }
            }, ThreadOption.UIThread);
            // Keeps read flags current when a message is read or unread elsewhere.
            _mailItemEventToken = _eventAggregator.GetEvent<MailItemEvent>().Subscribe(OnMailItemEvent);
            // Change batches are handled on the UI thread because SyncChanges swaps the bound
            // collection.
            _syncToken = _eventAggregator.GetEvent<FolderChangeEvent>().Subscribe(async (payload) => await FolderChangeEventHandler(payload), ThreadOption.UIThread);
            // After a MAM sign-in the folder is loaded again through InitializeData.
            _intuneSignInEvent = _eventAggregator.GetEvent<MAMSignedInEvent>().Subscribe(async () =>
            {
                await InitializeData();
            });
        }

        private void ConfigureCommands()
        {
            // Refresh is blocked while a page is loading or a refresh is running; ObservesProperty
            // re-queries it on every state change.
            _refreshCommand = new DelegateCommand(
            async () => await RefreshFolders(),
            () => MessagePageState != MessagePageState.LoadingMore && MessagePageState != MessagePageState.Refreshing
            ).ObservesProperty(() => MessagePageState);

            // No can-execute check here; MessageTapped itself ignores taps while the page is busy.
            _openMessageCommand = new DelegateCommand<ItemTappedEventArgs>(
             async (args) => await MessageTapped(args));

            // Disabled while composing so a second tap cannot open a second compose page.
            _composeCommand = new DelegateCommand
            (
            async () => await ComposeTapped(),
            () => MessagePageState != MessagePageState.Composing
            ).ObservesProperty(() => MessagePageState);

            // Uses the collection's predicate captured at this point (CanLoadMore) and is
            // re-queried when the state or the folder Id changes, as well as on every collection
            // change from the constructor.
            _loadMoreCommand = new DelegateCommand
            (
            async () => await LoadMore(),
            Items.OnCanLoadMore
            ).ObservesProperty(() => MessagePageState)
            .ObservesProperty(() => Id);

            // CanSearch is re-evaluated whenever item presence, search support or the search term
            // changes.
            _searchCommand = new DelegateCommand
            (
            async () => await DoSearch(),
            CanSearch
            ).ObservesProperty(() => HasItems)
            .ObservesProperty(() => IsMailboxSearchable)
            .ObservesProperty(() => SearchTerm);

            // Cancel is available while results are shown, or during a search whose term has been
            // cleared.
            _cancelCommand = new DelegateCommand
            (
            async () => await ResetSearch(),
            () => MessagePageState == MessagePageState.Search ||
            (MessagePageState == MessagePageState.Searching && string.IsNullOrEmpty(SearchTerm))
            ).ObservesProperty(() => SearchTerm)
            .ObservesProperty(() => MessagePageState);

            // The delete, move and mark commands copy the current selection into a list when run,
            // so later changes to SelectedItems do not affect the running operation.
            _deleteCommand = new DelegateCommand
            (
            async () => await DeleteMultipleItems(SelectedItems.Cast<MessageListItemViewModel>().ToList()),
            () => MessagePageState != MessagePageState.LoadingMore && !IsBusy()
            ).ObservesProperty(() => MessagePageState);

            _moveCommand = new DelegateCommand
            (
            async () => await MoveNavigation(SelectedItems.Cast<MessageListItemViewModel>().ToList()),
            () => MessagePageState != MessagePageState.LoadingMore && !IsBusy()
            ).ObservesProperty(() => MessagePageState);

            _markEmailCommand = new DelegateCommand
            (
            async () => await MultiMarkItem(SelectedItems.Cast<MessageListItemViewModel>().ToList()),
            () => MessagePageState != MessagePageState.LoadingMore && !IsBusy()
            ).ObservesProperty(() => MessagePageState);

            // Records the sign-in request for analytics before starting the enrollment flow.
            _intuneEnrollCommand = new DelegateCommand
            (
            () =>
            {
                _analyticsService.RaiseEvent("UserInvokedIntuneSignIn", "UserInvokedSignInSource", "Message List");
                DeviceServices.MAMProvider.LoginAndEnrollAccount();
            });
        }

        /// <summary>
        /// Loads the next page and appends it. In the Search state it hands off to SearchMore and
        /// returns, and the finally block then leaves the search state alone. Otherwise it requests
        /// _pageSize messages from offset Items.Count and adds them one by one, stopping early if
        /// the load-more token is cancelled. Failures only set a footer message, and an
        /// InvalidOperationException is ignored without one.
        /// </summary>
        private async Task LoadMore()
        {
            try
            {
                FooterMessage = Localize("Loading...");
                if (MessagePageState == MessagePageState.Search)
                {
                    await SearchMore();
                    return;
                }

                // A fresh token per load lets a folder change or a new navigation stop this
                // particular page.
                _loadMoreCancellationToken = new CancellationTokenSource();
                MessagePageState = MessagePageState.LoadingMore;
                var moreMessages = await GetMoreMessages(_pageSize);
                if (moreMessages.Succeeded)
                {
                    // The cancellation check runs before each add, so a page cancelled halfway
                    // keeps the items already added.
                    foreach (var model in moreMessages.Messages.Select(ToViewModel))
                    {
                        if (_loadMoreCancellationToken.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        Items.Add(model);
                    }
                }
                else
                {
                    FooterMessage = Localize("Unable to load more messages, please wait and try again");
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception)
            {
                FooterMessage = Localize("Unable to load more messages, please wait and try again");
            }
            finally
            {
                // Returning to PreviousOrDefaultState restores a search or enrollment state that
                // was active before LoadingMore, and Default otherwise.
                if (MessagePageState != MessagePageState.Search)
                {
                    MessagePageState = PreviousOrDefaultState();
                }

                // The footer is cleared only if it still holds the loading text, so a failure
                // message set above stays visible.
                if (FooterMessage == Localize("Loading..."))
                {
                    FooterMessage = string.Empty;
                }

                // Recorded on every exit path, so CanLoadMore waits 300 ms after any attempt,
                // including a failed one.
                _lastLoadMore = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// In the Search state the answer comes from the last search result. Otherwise there must
        /// be fewer items than the folder total, no search or page load in progress, and more than
        /// 300 ms since the last load. For example, with a folder total of 45 and 40 items loaded,
        /// it is true once the 300 ms have passed; with 45 items it is false.
        /// </summary>
        public bool CanLoadMore()
        {
            return MessagePageState == MessagePageState.Search
                ? _searchResult?.HasMoreResults ?? false
                : MessagePageState != MessagePageState.Searching
                    && Items.Count < _folder.TotalCount
                    && MessagePageState != MessagePageState.LoadingMore
                    && DateTime.UtcNow > _lastLoadMore.AddMilliseconds(300);
        }

        /// <summary>
        /// Mirrors IsSearchable: searching is allowed while results are shown, or when the mailbox
        /// supports search and either has items or is one of the two switch mailbox types.
        /// </summary>
        public bool CanSearch()
        {
            if (MessagePageState == MessagePageState.Search)
            {
                return true;
            }

            if (IsMailboxSearchable && (HasItems || DeviceServices.Settings.GetMailboxType() == MailboxType.ObrabexSwitchBusiness || DeviceServices.Settings.GetMailboxType() == MailboxType.ObrabexSwitchBYOD))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the search and enrollment states are worth returning to; any other previous state
        /// falls back to Default. For example, Search then Composing leaves previous as Search, so
        /// the page returns to Search after the compose page closes, while Default then LoadingMore
        /// returns to Default.
        /// </summary>
        private MessagePageState PreviousOrDefaultState()
        {
            if (_previousMessagePageState == MessagePageState.Search ||
                _previousMessagePageState == MessagePageState.Intune)
            {
                return _previousMessagePageState;
            }

            return MessagePageState.Default;
        }

        /// <summary>
        /// Covers the operations that must not overlap with a tap or with another delete, move or
        /// mark; MessageTapped and those commands check it.
        /// </summary>
        public bool IsBusy()
        {
            return MessagePageState == MessagePageState.Composing
                || MessagePageState == MessagePageState.LoadingMore
                || MessagePageState == MessagePageState.MovingItems
                || MessagePageState == MessagePageState.OpeningMoreOptions
                || MessagePageState == MessagePageState.RemovingItems
                || MessagePageState == MessagePageState.Searching;
        }

        /// <summary>
        /// The empty view shows only when there are no items and no load or search is in progress,
        /// so it does not flash during a fetch.
        /// </summary>
        private bool ShowEmptyState()
        {
            return !HasItems && MessagePageState != MessagePageState.Loading && MessagePageState != MessagePageState.Searching;
        }

        /// <summary>
        /// Shows an alert when the mailbox cannot compose, ignores repeated taps while already
        /// composing, and holds the Composing state until the compose navigation completes.
        /// </summary>
        private async Task ComposeTapped()
        {
            if (!_mailbox.CanComposeEmail())
            {
                DeviceServices.Messaging.ShowAlert(Localize("Cannot compose email"),
                                                    Localize($"Your device is not configured for sending emails." +
                                                            $"{System.Environment.NewLine}{System.Environment.NewLine}Please add an email account in the device settings to continue and ensure Apple Mail is installed."),
                                                    new AlertAction(Localize("Dismiss")));
                return;
            }

            if (MessagePageState == MessagePageState.Composing)
            {
                return;
            }

            MessagePageState = MessagePageState.Composing;
            await NavigationService.NavigateAsync("ComposePage",
                     CreateNavigationParams(new ComposeNavigationInfo()));
            MessagePageState = PreviousOrDefaultState();
        }

        /// <summary>
        /// The move page receives the folder Id, the mailbox and the selected message ids; its
        /// result returns through OnNavigatedTo as a multiple-move result.
        /// </summary>
        private async Task MoveNavigation(IEnumerable<MessageListItemViewModel> messages)
        {
            await NavigationService.NavigateAsync("MoveMessagePage",
                CreateNavigationParams(new MoveMessageNavigationInfo(Id, _mailbox, messages.ToList().Select(x => x.Id))));
        }

        /// <summary>
        /// Runs on every app resume. If a folder is loaded, its sync is started without awaiting
        /// and a failure is only logged as a warning.
        /// </summary>
        private void OnLifetimeChanged(object s, EventArgs e)
        {
            Logger?.LogInformation(CoreLoggingEventCodes.SyncEvents, "Initiating silent foreground sync when app got resumed.");
            if (_folder != null)
            {
                ObrabexNotifyTask.Create(_folder.Sync(true),
                ex => Logger?.LogWarning(CoreLoggingEventCodes.SyncFailed, ex, "Foreground silent sync of a folder failed."));
            }
        }

        /// <summary>
        /// Cancels any page load or search still adding items, empties the list only when
        /// navigating to a different folder, then takes the folder, mailbox, search support, Id and
        /// display name from the navigation info. Returning to the same folder keeps the current
        /// items.
        /// </summary>
        public override async Task InitializeAsync(INavigationParameters navigationParameters)
        {
            await base.InitializeAsync(navigationParameters);

            if (_loadMoreCancellationToken != null && !_loadMoreCancellationToken.IsCancellationRequested)
            {
                _loadMoreCancellationToken.Cancel();
            }

            if (_searchCancellationToken != null && !_searchCancellationToken.IsCancellationRequested)
            {
                _searchCancellationToken.Cancel();
            }

            if (Folder != null && Folder.Id != NavInfo.MenuItem.Folder.Id)
            {
                Items.Clear();
            }

            Folder = NavInfo.MenuItem.Folder;
            _mailbox = NavInfo.Mailbox;
            IsMailboxSearchable = _mailbox.CanSearchMessages;
            Id = NavInfo.MenuItem.Id;
            DisplayName = _initialDisplayName = NavInfo.MenuItem.DisplayName;
        }

        /// <summary>
        /// Async void because it overrides a navigation callback, so exceptions from the awaited
        /// work are not returned to the caller.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Read from settings on every arrival so the view reflects a pending account deletion.
            WillAccountDelete = DeviceServices.Settings.GetValueAsBool("SDX_ACC_DELETION_REQUESTED", false);
            // On back navigation only the result from the move or delete page is applied; a page
            // reload is skipped. With no result there is nothing to do.
            if (parameters.GetNavigationMode() == NavigationMode.Back)
            {
                if (NavBackInfo == null)
                {
                    return;
                }

                if (NavBackInfo.ResultType == MessagesNavigationResultType.SingleMoveMessage)
                {
                    // A single move carries one id; SingleOrDefault gives null for an empty list
                    // and throws if several are present.
                    await MoveItemCallback(NavBackInfo.MoveMessageResult.Folder, NavBackInfo.MoveMessageResult.MessageIds.SingleOrDefault());
                }

                if (NavBackInfo.ResultType == MessagesNavigationResultType.MultipleMoveMessages)
                {
                    await MoveMultipleItems(NavBackInfo.MoveMessageResult);
                }

                if (NavBackInfo.ResultType == MessagesNavigationResultType.DeleteMessage)
                {
                    await RemoveItem(NavBackInfo.DeleteMessageResult.Id);
                }

                return;
            }

            FooterMessage = string.Empty;
            // When MAM is supported but the device is not enrolled, the page stays in the
            // enrollment state and loads nothing.
            if (DeviceServices.MAMProvider.IsMAMSupported && !DeviceServices.MAMProvider.IsEnrolled)
            {
                MessagePageState = MessagePageState.Intune;
                return;
            }

            // A search term left over from before is cleared so the reloaded folder is not
            // filtered by it.
            if (IsMailboxSearchable)
            {
                if (!string.IsNullOrWhiteSpace(SearchTerm))
                {
                    SearchTerm = string.Empty;
                }
            }

            try
            {
                // The Loading state is set on the main thread because it drives bound UI.
                await _mainThread.InvokeOnMainThreadAsync(() =>
                {
                    MessagePageState = MessagePageState.Loading;
                    return MessagePageState;
                });
                await InitializeData();

                // The loaded message count is reported to analytics only for the direct mailbox
                // type.
                if (DeviceServices.Settings.GetMailboxType() == MailboxType.ObrabexDirect)
                {
                    await _analyticsService.RaiseEvent("MessageListLoaded", "MessageListCount", Items.Count.ToString());
                }
            }
            finally
            {
                // Runs whether or not loading failed: the app guide is shown first to users who
                // have never seen it, and otherwise the changelog if a newer version exists; at
                // most one popup opens per arrival.
                if (DeviceServices.Settings.GetViewedAppGuideVersion() < 1)
                {
                    await NavigationService.NavigateAsync("AppGuidePopup");
                }
                else if (DeviceServices.Settings.GetViewedChangelogVersion() < _changeLogProvider.LatestChangeLogVersion)
                {
                    await NavigationService.NavigateAsync("ChangelogPopup", CreateNavigationParams(true));
                }
            }
        }

        /// <summary>
        /// Change batches are ignored during a search so results are not mixed with folder updates.
        /// Only batches for the current folder are applied: any running page load is cancelled
        /// first, and failures are logged without alerting.
        /// </summary>
        private async Task FolderChangeEventHandler(FolderChangeEventPayload payload)
        {
            if (MessagePageState == MessagePageState.Search || MessagePageState == MessagePageState.Searching)
            {
                return;
            }

            if (payload?.FolderId == _folder?.Id)
            {
                try
                {
                    if (_loadMoreCancellationToken != null && !_loadMoreCancellationToken.IsCancellationRequested)
                    {
                        _loadMoreCancellationToken.Cancel();
                    }

                    await SyncChanges(payload.Changes);
                }
                catch (Exception e)
                {
                    Logger?.LogWarning(CoreLoggingEventCodes.SyncFailed, e, "Failed updating UI");
                }
            }
        }

        /// <summary>
        /// Rebuilds the list on a copy, applying deletes, then modifications, then creations, and
        /// finally pushes the copy into Items in one call. It waits on the shared lock so it cannot
        /// run during InitializeData.
        /// </summary>
        private async Task SyncChanges(IEnumerable<ItemChangeMessage> changes)
        {
            await Lock.WaitAsync();
            Logger.LogInformation(CoreLoggingEventCodes.SyncEvents, "Syncing change events count:[{0}]", changes.Count());
            try
            {
                // Working on a copy means bound UI sees one change at the end instead of one
                // change per item.
                var newItems = new List<MessageListItemViewModel>(Items);

                // deleted
                foreach (var change in changes.Where(x => x.Type == FolderChangeEventType.Deleted))
                {
                    var toRemove = newItems.FirstOrDefault(x => x.Id == change.ItemId);
                    if (toRemove != null)
                    {
                        newItems.Remove(toRemove);
                    }
                }

                // modified
                foreach (var change in changes.Where(x => x.Type == FolderChangeEventType.Modified))
                {
                    // A modified message is fetched again and replaced with a new view model, but
                    // only if it is already in the list.
                    var index = newItems.IndexOf(x => x.Id == change.ItemId);
                    if (index != -1)
                    {
                        var mail = await _folder.GetMessageContent(change.ItemId, true);
                        if (mail != null)
                        {
                            // If the modified message is selected, its slot in SelectedItems is
                            // pointed at the new view model too, so later commands act on the
                            // current object.
                            var selectedMessage = SelectedItems.Cast<MessageListItemViewModel>().SingleOrDefault(model => model.Id == mail.Id);
                            if (selectedMessage != null)
                            {
                                newItems[index] = ToViewModel(mail);
                                var selectedIndex = SelectedItems.IndexOf(selectedMessage);
                                SelectedItems[selectedIndex] = newItems[index];
                            }
                            else
                            {
                                newItems[index] = ToViewModel(mail);
                            }
                        }
                    }
                }

                // created
                foreach (var change in changes.Where(x => x.Type == FolderChangeEventType.Created))
                {
                    // Creations for ids already listed are skipped, so a repeated event does not
                    // add duplicates.
                    if (newItems.IndexOf(x => x.Id == change.ItemId) == -1)
                    {
                        var mail = await _folder.GetMessageContent(change.ItemId, true);
                        if (mail != null)
                        {
                            var insertItemAt = 0;
                            // Finds the insert position in a list ordered newest first by scanning
                            // from the end for the last item newer than the new mail. For times
                            // 10:05, 10:03, 10:01 and a new mail at 10:02, the scan stops at 10:03
                            // (index 1) and inserts at index 2; if nothing is newer it inserts at
                            // 0.
                            for (var j = newItems.Count - 1; j >= 0; j--)
                            {
                                if (newItems[j].TimeUtc > mail.TimeUtc)
                                {
                                    insertItemAt = j + 1;
                                    break;
                                }
                            }

                            var viewModel = ToViewModel(mail);
                            newItems.Insert(insertItemAt, viewModel);
                        }
                    }
                }

                // A populated collection has its contents switched to the rebuilt list; an empty
                // one is filled with AddRange, and nothing happens when both are empty.
                if (Items.Any())
                {
                    Items.SwitchTo(newItems);
                }
                else if (newItems.Any())
                {
                    Items.AddRange(newItems);
                }
            }
            finally
            {
                Lock.Release();
            }
        }

        /// <summary>
        /// Non-message taps and taps while busy are ignored. In multi-select a selected item is
        /// deselected, an unselected one is added when a single selection already exists, and in
        /// every other case the message is opened.
        /// </summary>
        private async Task MessageTapped(ItemTappedEventArgs tapEvent)
        {
            var selected = tapEvent.ItemData as MessageListItemViewModel;

            if (selected == null)
            {
                return;
            }

            if (IsBusy())
            {
                return;
            }

            if (SelectedItems.Contains(selected) && MultiSelect)
            {
                SelectedItems.Remove(selected);
                selected.IsSelected = false;
            }
            else if (SelectedItem != null && MultiSelect && !SelectedItems.Contains(selected))
            {
                SelectedItems.Add(selected);
                selected.IsSelected = true;
            }
            else
            {
                await OpenSelectedMessage(selected);
            }
        }

        /// <summary>
        /// A second tap on the message already open is ignored until OnDisappearing clears it. Sent
        /// messages cannot be viewed, drafts open in the compose page for editing, and other
        /// messages open the content page, which marks unread messages as read; a navigation
        /// failure is logged and shown on the error page.
        /// </summary>
        private async Task OpenSelectedMessage(MessageListItemViewModel selected)
        {
            if (selected == _openMessageListItem)
            {
                return;
            }

            _openMessageListItem = selected;
            Logger.LogInformation(CoreLoggingEventCodes.OpeningMessage, "Email was opened. MessageId:[{0}]", selected.Id);
            if (_folder.Type == MailboxFolderType.Sent)
            {
                DeviceServices.Messaging.ShowAlert(Localize("Unable to open"), Localize("This message is being sent so cannot be viewed"),
                    new AlertAction(Localize("Dismiss")));
            }
            else if (_folder.Type == MailboxFolderType.Drafts || selected.MessageType == MessageType.Draft)
            {
                // Drafts need to open the draft page for editing
                await NavigationService.NavigateAsync("ComposePage",
                        CreateNavigationParams(new DraftComposeNavigationInfo(_mailbox, _folder, selected.Id)));
            }
            else
            {
                try
                {
                    var navInfo = new EmailContentNavigationInfo(_folder, selected.Id, false)
                    { MarkAsRead = !selected.IsRead };
                    await NavigationService.NavigateAsync("EmailContentPage", CreateNavigationParams(navInfo));
                }
                catch (Exception e)
                {
                    Logger.FailedOpeningMessage(e);
                    var errorInfo = new ErrorViewNavigationInfo(Localize("Failed to open message"), e);
                    await NavigationService.NavigateAsync("ErrorPage", CreateNavigationParams(errorInfo));
                }
            }
        }

        /// <summary>
        /// Updates the read flag of the matching listed message; events for messages not in the
        /// list and other event types are ignored.
        /// </summary>
        private void OnMailItemEvent(MailItemEventPayload payload)
        {
            var mail = Items.FirstOrDefault(x => x.Id == payload.MessageId);
            if (mail == null)
            {
                return;
            }

            if (payload.Type == MailItemEventType.Read)
            {
                mail.IsRead = true;
            }
            else if (payload.Type == MailItemEventType.Unread)
            {
                mail.IsRead = false;
            }
        }

        /// <summary>
        /// Loads the first page under the shared lock. A folder that has never synced is synced and
        /// awaited first, the page is fetched from offset Items.Count and appended, then a
        /// background sync starts and the state returns to PreviousOrDefaultState. A credential
        /// failure opens the error page; any other failure sets Error and stores the exception for
        /// OnAppearing.
        /// </summary>
        private async Task InitializeData()
        {
            await Lock.WaitAsync();
            try
            {
                // Syncronsously sync folder if it is not intialized.
                if (!_folder.IsInitialized)
                {
                    await _folder.Sync(false);
                }
                // The offset is the current item count, so when Items was kept for the same folder
                // this fetches the messages after those already shown.
                var results = (await GetMoreMessages(_pageSize)).Messages.ToList();
                if (results.Any())
                {
                    Items.AddRange(results.Select(ToViewModel));
                }

                // The second sync is started without awaiting, so the first page shows without
                // waiting for the server.
                ObrabexNotifyTask.Create(_folder.Sync(true));
                MessagePageState = PreviousOrDefaultState();
            }
            catch (CredentialException ce)
            {
                Logger.LogWarning(CoreLoggingEventCodes.InvalidCredentials, ce, "Credentials are invalid");
                await NavigationService.NavigateAsync("ErrorPage", CreateNavigationParams(new ErrorViewNavigationInfo("Credentials are invalid", ce)));
            }
            catch (Exception ex)
            {
                MessagePageState = MessagePageState.Error;
                _initalizeException = ex;
            }
            finally
            {
                Lock.Release();
            }
        }

        /// <summary>
        /// Handles pull-to-refresh. The Sent folder has nothing to sync, an uninitialized folder
        /// goes through a full InitializeData load, and otherwise mailbox changes are requested
        /// from the server. Each failure type sets the Error state and shows its own alert; a
        /// missing folder also empties the list.
        /// </summary>
        private async Task RefreshFolders()
        {
            await _mainThread.InvokeOnMainThreadAsync(() =>
            {
                MessagePageState = MessagePageState.Refreshing;
                return MessagePageState;
            });

            // Outbox is not syncable so all we need to do is remove the refresh indicator
            if (_folder.Type == MailboxFolderType.Sent)
            {
                MessagePageState = PreviousOrDefaultState();
                return;
            }

            if (!_folder.IsInitialized)
            {
                await _mainThread.InvokeOnMainThreadAsync(() =>
                {
                    MessagePageState = MessagePageState.Loading;
                    return MessagePageState;
                });

                await InitializeData();
                return;
            }

            try
            {
                await _mailbox.GetChanges(false, true);
            }
            catch (CredentialException ce)
            {
                Logger.LogWarning(CoreLoggingEventCodes.InvalidCredentials, ce, "Credentials are invalid");
                await NavigationService.NavigateAsync("ErrorPage", CreateNavigationParams(new ErrorViewNavigationInfo("Credentials are invalid", ce)));
            }
            catch (NotFoundException)
            {
                MessagePageState = MessagePageState.Error;
                DisplayLoadFailedAlert(Localize("Folder not found"),
                    Localize("Failed to refresh folder as it could not be found on the server"));
                Items.Clear();
            }
            catch (ConnectionException)
            {
                MessagePageState = MessagePageState.Error;
                DeviceServices.Messaging.ShowOfflineAlert(Localizer, "Unable to update");
            }
            catch (Exception e)
            {
                MessagePageState = MessagePageState.Error;
                Logger.FailedRefreshingFolder(e);
                DisplayLoadFailedAlert(Localize("Load failed"), Localize("Unable to process the request at the current time. Please try again later."));
            }
            finally
            {
                // The state is reset only if it is still Refreshing, so an Error state set by a
                // catch block stays.
                if (MessagePageState == MessagePageState.Refreshing)
                {
                    await _mainThread.InvokeOnMainThreadAsync(() => MessagePageState = PreviousOrDefaultState());
                }
            }
        }

        /// <summary>
        /// The current item count is the offset, so successive calls page through the folder; for
        /// example, with 40 items and a page size of 20 it asks for messages 40 to 59. Failures are
        /// logged and rethrown for the caller.
        /// </summary>
        private async Task<FolderMessageResult> GetMoreMessages(int pageSize)
        {
            try
            {
                var count = Items.Count;
                return await _folder.GetMessages(count, pageSize);
            }
            catch (Exception e)
            {
                Logger.LogWarning(CoreLoggingEventCodes.FailedGettingMoreMessages, e, "Failed to load more messages.");
                throw;
            }
        }

        /// <summary>
        /// Also records the message type of the last converted mail on the page's own MessageType
        /// property.
        /// </summary>
        private MessageListItemViewModel ToViewModel(IMailMessage mail)
        {
            var viewmodel = new MessageListItemViewModel();
            MessageType = mail.MessageType;
            ToViewModel(mail, viewmodel);
            return viewmodel;
        }

        /// <summary>
        /// Copies the display fields and wires this page in as every action handler. Encrypted mail
        /// never shows an attachment icon even when it has attachments, and a non-blank report tag
        /// marks the item as a gateway request.
        /// </summary>
        private void ToViewModel(IMailMessage mail, MessageListItemViewModel viewModel)
        {
            viewModel.Subject = mail.Subject;
            viewModel.Id = mail.Id;
            viewModel.To = mail.To;
            viewModel.TimeUtc = mail.TimeUtc;
            viewModel.Sender = mail.Sender;
            viewModel.Preview = mail.Preview;
            viewModel.IsEncrypted = mail.IsEncrypted();
            viewModel.HasAttachments = mail.Attachments.Any() && !mail.IsEncrypted();
            viewModel.IsRead = mail.Read;
            viewModel.MessageType = mail.MessageType;
            viewModel.MarkEmailHandler = this;
            viewModel.DeleteHandler = this;
            viewModel.MoveHandler = this;
            viewModel.RetryHandler = this;
            viewModel.HasError = mail.HasError;
            viewModel.IsGatewayRequest = !string.IsNullOrWhiteSpace(mail.ReportTag);
        }

        private void DisplayLoadFailedAlert(string title, string message)
        {
            DeviceServices.Messaging.ShowAlert(title, message, new AlertAction(Localize("Dismiss")));
        }

        /// <summary>
        /// Async void because it is an event handler; a developer request opens the tools page, and
        /// otherwise the settings page opens for the given view model id.
        /// </summary>
        private async void OpenSettingsPage( OpenSettingsPageEventPayload payload )
        {
            if (payload.DeveloperPage)
            {
                await NavigationService.NavigateAsync("DeveloperToolsPage");
            }
            else
            {
                await NavigationService.NavigateAsync("SettingsPage", CreateNavigationParams(new SettingsNavigationInfo(payload.ViewModelId)), false, false);
            }
        }

        /// <summary>
        /// isRead is the item's current state, so the call toggles it: a read message is marked
        /// unread and an unread one read. Open swipe actions are reset first.
        /// </summary>
        public async Task MarkItem(string messageId, bool isRead)
        {
            _eventAggregator.GetEvent<ResetSwipeEvent>().Publish();
            if (isRead)
            {
                await _mailbox.MarkAsUnread(messageId);
            }
            else
            {
                await _mailbox.MarkAsRead(new MailMessage { Id = messageId });
            }
        }

        /// <summary>
        /// If every selected message is read, all are marked unread; otherwise all are marked read.
        /// For example, with three selected and two of them read, all three are marked read. Marked
        /// messages are then dropped from the selection.
        /// </summary>
        public async Task MultiMarkItem(IEnumerable<MessageListItemViewModel> messages)
        {
            MessagePageState = MessagePageState.MarkingItems;
            var messageListItemViewModels = messages.ToList();

            if (messageListItemViewModels.All(model => model.IsRead))
            {
                foreach (var messageListItemViewModel in messageListItemViewModels)
                {
                    await _mailbox.MarkAsUnread(messageListItemViewModel.Id);
                }
            }
            else
            {
                foreach (var messageListItemViewModel in messageListItemViewModels)
                {
                    await _mailbox.MarkAsRead(new MailMessage { Id = messageListItemViewModel.Id });
                }
            }

            foreach (var messageListItemViewModel in messageListItemViewModels)
            {
                SelectedItems.Remove(messageListItemViewModel);
            }

            MessagePageState = PreviousOrDefaultState();
        }

        /// <summary>
        /// The message is removed from the list before deletion, together with any entries sharing
        /// its id. In the Trash folder the permanent delete runs later from the confirmation
        /// action, outside this try block; elsewhere it runs here. On failure the item is put back
        /// at its original index and an alert chosen by exception type is shown.
        /// </summary>
        public async Task RemoveItem(string messageId)
        {
            if (string.IsNullOrWhiteSpace(messageId))
            {
                throw new InvalidOperationException("Message ID is required.");
            }

            var item = Items.FirstOrDefault(x => x.Id == messageId);
            // IndexOf gives -1 when the id is not listed; that index is used only when item is
            // non-null.
            var originalPosition = Items.IndexOf(item);
            if (item != null)
            {
                RemoveMessagesWithDuplicates(item.Id);
            }

            try
            {
                if (_folder.Type == MailboxFolderType.Trash)
                {
                    // Split view gets a confirmation alert; otherwise Android gets an alert and
                    // other platforms an action sheet, each with the same destructive and cancel
                    // actions.
                    if (DeviceServices.Settings.IsSplitView())
                    {
                        var actions = new AlertAction(Localize("Confirm"), ActionType.Destructive, async () => await Delete(messageId));
                        var cancelAction = new AlertAction(Localize("Cancel"), ActionType.Cancel);

                        DeviceServices.Messaging.ShowAlert(Localize("Confirm deletion"),
                            Localize("Are you sure you want to permanently delete this message? This action cannot be undone."),
                            actions, cancelAction);
                    }
                    else
                    {
                        var actions = new AlertAction(Localize("Permanently Delete"), ActionType.Destructive, async () => await Delete(messageId));
                        var cancelAction = new AlertAction(Localize("Cancel"), ActionType.Cancel);
                        if (DeviceServices.Settings.GetDeviceOS() == DeviceOS.Android)
                        {
                            DeviceServices.Messaging.ShowAlert(Localize("Confirm deletion"),
                                Localize("This message will be deleted permanently. This action cannot be undone."),
                                    actions, cancelAction);
                        }
                        else
                        {
                            DeviceServices.Messaging.ShowActionSheet(null, Localize("This message will be deleted. This action cannot be undone."), actions, cancelAction);
                        }
                    }
                }
                else
                {
                    await Delete(messageId);
                }
            }
            catch (Exception e)
            {
                Logger.DeletingMessageFailed(e, messageId);

                if (item != null)
                {
                    Items.Insert(originalPosition, item);
                }

                switch (e)
                {
                    case InvalidOperationException _:
                        DeviceServices.Messaging.ShowAlert(Localize("Email is currently sending"), Localize("Cannot delete an email while it is sending"), new AlertAction(Localize("Dismiss")));
                        break;

                    case ConnectionException _:
                        DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localize(DeleteFailTitle));
                        break;

                    case CredentialException _:
                        await NavigationService.NavigateAsync("AuthenticatePage",
                            CreateNavigationParams(new AuthenticateNavigationInfo(
                                credentialType: CredentialType.Secret)));
                        break;

                    default:
                        DeviceServices.Messaging.ShowAlert(Localize(DeleteFailTitle),
                            Localize("It was not possible to delete the selected message, please try again."), new AlertAction(Localize("Dismiss")));
                        break;
                }
            }
        }

        /// <summary>
        /// Requeues a failed outgoing message. If the message needs registration and the refresh
        /// token is not valid, a session-expired alert is shown whose action retries the message,
        /// clears the error flag and opens the identity page with the stored email and server.
        /// Otherwise the retry runs at once. Messages no longer listed are ignored, and failures
        /// are only logged.
        /// </summary>
        public async Task RetryItem(string messageId)
        {
            try
            {
                var viewmodel = Items.FirstOrDefault(m => m.Id == messageId);
                if (viewmodel == null)
                {
                    return;
                }
                bool requiresRegistration = _mailbox.DoesOutboundMessageRequireRegistration(messageId);
                if (requiresRegistration)
                {
                    requiresRegistration = await this._tokenService.GetRefreshTokenStatus() != RefreshTokenStatus.Valid;
                }

                if (requiresRegistration)
                {
                    Logger.LogInformation(CoreLoggingEventCodes.TokenExpired, "Token expired, authentication is required");
                    DeviceServices.Messaging.ShowSessionExpiredAlert(Localizer, async () =>
                    {
                        await _mailbox.RetryMessage(messageId);
                        viewmodel.HasError = false;
                        var creds = await DeviceServices.Credentials.GetCredentials(CredentialType.Token);
                        var identityInfo = new ObrabexIdentityNavigationInfo(
                            new Credentials(creds.Email, null, creds.Server),
                            AuthFlags.ShowNoAccount);
                        await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                            CreateNavigationParams(identityInfo));
                    });
                    return;
                }
                else
                {
                    await _mailbox.RetryMessage(messageId);
                    viewmodel.HasError = false;
                }
            }
            catch (Exception)
            {
                Logger.LogInformation(CoreLoggingEventCodes.FailedReattemptingMessage, "Failed to add sending message back to queue.");
            }
        }

        /// <summary>
        /// Opens the move page for one message; the chosen folder comes back through OnNavigatedTo
        /// as a single-move result and is applied by MoveItemCallback. A blank id or a navigation
        /// failure shows a move-failed alert.
        /// </summary>
        public async Task MoveItem(string messageId)
        {
            _eventAggregator.GetEvent<ResetSwipeEvent>().Publish();
            try
            {
                if (string.IsNullOrWhiteSpace(messageId))
                {
                    throw new InvalidOperationException("Message ID is required.");
                }

                await NavigationService.NavigateAsync("MoveMessagePage",
                    CreateNavigationParams(new MoveMessageNavigationInfo(Id, _mailbox, new List<string> { messageId })));
            }
            catch (Exception e)
            {
                Logger.MovingMessageFailed(e, messageId);
                DeviceServices.Messaging.ShowAlert(Localize("Failed moving message"),
                    Localize("It was not possible to move the selected message, please try again."), new AlertAction(Localize("Dismiss")));
            }
        }

        /// <summary>
        /// Moves messages one at a time and records each success. The first failure stops the loop
        /// and shows an alert chosen by exception type, and the finally block removes only the
        /// moved messages from the list and the selection.
        /// </summary>
        private async Task MoveMultipleItems(MoveMessageNavigationResult result)
        {
            var movedList = new List<string>();
            try
            {
                MessagePageState = MessagePageState.MovingItems;
                Logger.MovingMessage(result.Folder.DisplayName);
                foreach (var message in result.MessageIds.ToList())
                {
                    await _folder.MoveMessage(message, result.Folder);
                    movedList.Add(message);
                }
            }
            catch (Exception e)
            {
                Logger.MovingMessageFailed(e);
                switch (e)
                {
                    case ConnectionException _:
                        DeviceServices.Messaging.ShowOfflineAlert(Localizer,
                            Localize("Failed to move all the selected messages"));
                        break;
                    case CredentialException _:
                        await NavigationService.NavigateAsync("AuthenticatePage", CreateNavigationParams(new AuthenticateNavigationInfo(
                            credentialType: CredentialType.Secret)));
                        break;
                    default:
                        DeviceServices.Messaging.ShowAlert(Localize("Failed moving messages"),
                            Localize("It was not possible to move all the selected messages, please try again."), new AlertAction(Localize("Dismiss")));
                        break;
                }
            }
            finally
            {
                foreach (var message in movedList)
                {
                    // Get model for removal
                    RemoveMessagesWithDuplicates(message);
                    SelectedItems.Remove(SelectedItems.Cast<MessageListItemViewModel>().FirstOrDefault(x => x.Id == message));
                }

                MessagePageState = PreviousOrDefaultState();
            }
        }

        /// <summary>
        /// Removes every list entry with the id, not just the first.
        /// </summary>
        private void RemoveMessagesWithDuplicates(string messageId)
        {
            // For outbox we may have duplicate ids as client side is base off reason as well as id
            var toRemove = Items.Where(x => x.Id == messageId).ToList();
            foreach (var itemToRemove in toRemove)
            {
                Items.Remove(itemToRemove);
            }
        }

        /// <summary>
        /// Removes the message from the list before the server move. If the move fails, the message
        /// is put back at its former index and an alert chosen by exception type is shown.
        /// </summary>
        private async Task MoveItemCallback(IMailboxFolder folder, string messageId)
        {
            var msg = Items.FirstOrDefault(x => x.Id == messageId);
            var selectedMessageIndex = Items.IndexOf(msg);

            try
            {
                Logger.MovingMessage(messageId, folder.DisplayName);
                if (msg != null)
                {
                    RemoveMessagesWithDuplicates(messageId);
                }

                await _folder.MoveMessage(messageId, folder);
            }
            catch (Exception e)
            {
                Logger.MovingMessageFailed(e, messageId);
                if (msg != null)
                {
                    Items.Insert(selectedMessageIndex, msg);
                }

                switch (e)
                {
                    case ConnectionException _:
                        DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localize("Failed to move message")); break;
                    case CredentialException _:
                        await NavigationService.NavigateAsync("AuthenticatePage", CreateNavigationParams(new AuthenticateNavigationInfo(
                            credentialType: CredentialType.Secret)));
                        break;
                    default:
                        DeviceServices.Messaging.ShowAlert(Localize("Failed moving message"),
                            Localize("It was not possible to move the selected message, please try again."), new AlertAction(Localize("Dismiss")));
                        break;
                }
            }
        }

        /// <summary>
        /// Outside Trash, messages are deleted one by one and only the successful ones are removed
        /// in the finally block. In Trash this method only shows a confirmation, so nothing is
        /// added to deletedList here and the state is restored as soon as the prompt appears;
        /// PermanentDelete does the removal once the user confirms.
        /// </summary>
        private async Task DeleteMultipleItems(IEnumerable<MessageListItemViewModel> messages)
        {
            MessagePageState = MessagePageState.RemovingItems;
            var deletedList = new List<MessageListItemViewModel>();

            try
            {
                if (_folder.Type == MailboxFolderType.Trash)
                {
                    if (DeviceServices.Settings.IsSplitView())
                    {
                        var actions = new AlertAction(Localize("Confirm"), ActionType.Destructive, async () => await PermanentDelete(messages));
                        var cancelAction = new AlertAction(Localize("Cancel"), ActionType.Cancel);

                        DeviceServices.Messaging.ShowAlert(Localize("Confirm deletion"),
                            Localize("Are you sure you want to permanently delete these messages? This action cannot be undone."),
                            actions, cancelAction);
                    }
                    else
                    {
                        var actions = new AlertAction(Localize("Permanently Delete"), ActionType.Destructive, async () => await PermanentDelete(messages));
                        var cancelAction = new AlertAction(Localize("Cancel"), ActionType.Cancel);
                        if (DeviceServices.Settings.GetDeviceOS() == DeviceOS.Android)
                        {
                            DeviceServices.Messaging.ShowAlert(Localize("Confirm deletion"),
                                Localize("This message will be deleted permanently. This action cannot be undone."),
                                actions, cancelAction);
                        }
                        else
                        {
                            DeviceServices.Messaging.ShowActionSheet(null,
                                Localize("This message will be deleted. This action cannot be undone."),
                                actions, cancelAction);
                        }
                    }
                }
                else
                {
                    foreach (var message in messages.ToList())
                    {
                        await Delete(message.Id);
                        deletedList.Add(message);
                    }
                }
            }
            catch (Exception e)
            {
                switch (e)
                {
                    // The sending-in-progress alert applies only to the Sent folder; elsewhere an
                    // InvalidOperationException falls through to the generic failure alert.
                    case InvalidOperationException _ when _folder.Type == MailboxFolderType.Sent:
                        DeviceServices.Messaging.ShowAlert(Localize("Email is currently sending"),
                        Localize("Cannot delete an email while it is sending"), new AlertAction(Localize("Dismiss")));
                        break;

                    case ConnectionException _:
                        DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localize(DeleteFailTitle));
                        break;
                    case CredentialException _:
                        await NavigationService.NavigateAsync("AuthenticatePage",
                            CreateNavigationParams(new AuthenticateNavigationInfo(
                                credentialType: CredentialType.Secret)));
                        break;
                    default:
                        DeviceServices.Messaging.ShowAlert(Localize(DeleteFailTitle),
                            Localize("It was not possible to delete all the selected messages, please try again."), new AlertAction(Localize("Dismiss")));
                        break;
                }
            }
            finally
            {
                foreach (var message in deletedList)
                {
                    // Get model for removal
                    RemoveMessagesWithDuplicates(message.Id);
                    SelectedItems.Remove(SelectedItems.Cast<MessageListItemViewModel>().FirstOrDefault(x => x.Id == message.Id));
                }
                MessagePageState = PreviousOrDefaultState();
            }
        }

        /// <summary>
        /// Runs from the Trash confirmation. It sets RemovingItems again, deletes messages one by
        /// one, stops at the first failure with a single alert, and removes only the deleted
        /// messages from the list and the selection.
        /// </summary>
        private async Task PermanentDelete(IEnumerable<MessageListItemViewModel> messages)
        {
            MessagePageState = MessagePageState.RemovingItems;
            var deletedList = new List<MessageListItemViewModel>();

            try
            {
                foreach (var message in messages.ToList())
                {
                    await Delete(message.Id);
                    deletedList.Add(message);
                }
            }
            catch
            {
                DeviceServices.Messaging.ShowAlert(Localize(DeleteFailTitle),
                           Localize("It was not possible to delete all the selected messages, please try again."), new AlertAction(Localize("Dismiss")));
            }
            finally
            {
                foreach (var message in deletedList)
                {
                    // Get model for removal
                    RemoveMessagesWithDuplicates(message.Id);
                    SelectedItems.Remove(SelectedItems.Cast<MessageListItemViewModel>().FirstOrDefault(x => x.Id == message.Id));
                }
                MessagePageState = PreviousOrDefaultState();
            }
        }

        /// <summary>
        /// Every delete path ends here. Open swipe actions are reset, and for the Sent folder the
        /// pending send is cancelled instead of removing a message from the folder.
        /// </summary>
        private async Task Delete(string messageId)
        {
            _eventAggregator.GetEvent<ResetSwipeEvent>().Publish();
            Logger.DeletingMessage(messageId);

            if (_folder.Type == MailboxFolderType.Sent)
            {
                _mailbox.CancelSend(messageId);
            }
            else
            {
                await _folder.RemoveMessage(messageId);
            }
        }

        /// <summary>
        /// Runs a new search from offset zero. The direct mailbox type searches the folder for the
        /// lowercased term, takes up to 20 results and turns off further loading for the
        /// collection. Other types search the mailbox 10 at a time and record whether the results
        /// came from an offline search. Any failure restores the previous state and shows an alert.
        /// </summary>
        private async Task DoSearch()
        {
            FooterMessage = string.Empty;
            MessagePageState = MessagePageState.Searching;
            _searchCancellationToken = new CancellationTokenSource();

            IEnumerable<IMailMessage> messages;
            try
            {
                if (DeviceServices.Settings.GetMailboxType() == MailboxType.ObrabexDirect)
                {
                    var result = await _folder.SearchMessages(SearchTerm.ToLower(), 0, ReaderSearchPageSize);
                    messages = result?.Messages;
                    Items.OnCanLoadMore = () => false;
                }
                else
                {
                    _searchResult = await _mailbox.SearchMessages(SearchTerm, this.Folder, 0, MailboxSearchPageSize, false);
                    messages = _searchResult?.Messages;
                    OfflineSearchResults = _searchResult?.OfflineSearch ?? false;
                }
            }
            catch (Exception)
            {
                MessagePageState = PreviousOrDefaultState();
                DisplayLoadFailedAlert(Localize("Load failed"), Localize("Unable to process the request at the current time. Please try again later."));
                return;
            }

            // A search cancelled while awaiting, for example by ResetSearch, is dropped so it
            // cannot overwrite the restored list.
            if (_searchCancellationToken.IsCancellationRequested)
            {
                return;
            }

            MessagePageState = MessagePageState.Search;
            DisplayName = Localize("Search Results");
            // Results replace the list; an empty or null result clears it so the empty view shows.
            if (messages != null && messages.Any())
            {
                Items.ReplaceWith(messages.Select(ToViewModel));
            }
            else
            {
                Items.Clear();
            }

            await _analyticsService.RaiseEvent("MessageSearchPerformed", new Dictionary<string, string> { { "ResultCount", Items.Count.ToString() } });
        }

        /// <summary>
        /// Fetches the next mailbox search page at offset Items.Count, passing the previous offline
        /// flag so paging stays on the same source; the direct mailbox type has no further pages.
        /// Items are appended one by one until the search token is cancelled, and the state returns
        /// to Search.
        /// </summary>
        private async Task SearchMore()
        {
            if (DeviceServices.Settings.GetMailboxType() != MailboxType.ObrabexDirect)
            {
                _searchCancellationToken = new CancellationTokenSource();
                MessagePageState = MessagePageState.Searching;
                _searchResult = await _mailbox.SearchMessages(SearchTerm, this.Folder, Items.Count, MailboxSearchPageSize, _searchResult.OfflineSearch);
                if (_searchCancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (_searchResult.Messages.Any())
                {
                    var models = _searchResult.Messages.Select(ToViewModel);
                    OfflineSearchResults = _searchResult.OfflineSearch;
                    foreach (var messageListItemViewModel in models)
                    {
                        if (_searchCancellationToken.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        Items.Add(messageListItemViewModel);
                    }
                }

                MessagePageState = MessagePageState.Search;
            }
        }

        /// <summary>
        /// Cancels any running search, restores the folder name and reloads the first folder page.
        /// It then sets both the current and previous state to Default, so PreviousOrDefaultState
        /// cannot return to Search, and marks the old search result as exhausted.
        /// </summary>
        private async Task ResetSearch()
        {
            _searchCancellationToken.Cancel();
            OfflineSearchResults = false;
            DisplayName = _initialDisplayName;
            var messages = (await _folder.GetMessages(0, _pageSize)).Messages.ToArray();
            if (messages.Any())
            {
                Items.ReplaceWith(messages.Select(ToViewModel));
            }
            else
            {
                Items.Clear();
            }

            MessagePageState = MessagePageState.Default;
            _previousMessagePageState = MessagePageState.Default;
            if (_searchResult != null)
            {
                _searchResult.HasMoreResults = false;
            }
        }
    }
}
