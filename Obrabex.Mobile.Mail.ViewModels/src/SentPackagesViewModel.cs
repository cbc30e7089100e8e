/*
 * Shows the user's sent packages as a list that loads 20 items at a time, either from the full
 * sent list or from a search on the current SearchTerm. Paging state is shared: GetRange sets
 * _hasMore after each fetch, and the infinite scroll collection checks it before asking for the
 * next page. On forward navigation the first page loads, then the total count is fetched, and that
 * count decides whether more pages exist. The class handles revoke and activate requests from its
 * list items. It also reacts to aggregator events for package changes and for opening settings,
 * and it unsubscribes from those events in Destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.Commands;
using Prism.Events;
using Xamarin.Essentials.Interfaces;
using Prism.Services;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// Implements IPackageStatusHandler so that each list item built by ToUiModel can send its
    /// revoke and activate requests back to this view model.
    /// </summary>
    public class SentPackagesViewModel : ObrabexInitAsyncViewModel<string>, IPackageStatusHandler, INavigationAware, IDestructible
    {
        /// <summary>
        /// Used for the first page, for search and refresh pages, and for every scroll-triggered
        /// load.
        /// </summary>
        private const int _pageSize = 20;

        private readonly ISentPackageService _sentPackageService;
        private readonly IDeviceServices _deviceServices;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILogger _logger;
        private readonly IStringLocalizer _localizer;
        private readonly IAnalyticsService _analyticsService;
        private SentPackageListItemViewModel _selected;
        private bool _isLoadingMore;
        /// <summary>
        /// Set by GetRange after each fetch and by OnNavigatedTo; while false, the scroll
        /// collection will not request another page.
        /// </summary>
        private bool _hasMore;
        private bool _hasItems;
        /// <summary>
        /// Starts true so the view shows its loading state before the first LoadPage call finishes.
        /// </summary>
        private bool _isLoading = true;
        private bool _isBusy;
        /// <summary>
        /// Used only for unfiltered paging; it stays 0 if GetTotalCount fails on the first
        /// navigation.
        /// </summary>
        private int _totalSentCount;
        private readonly DelegateCommand _refreshCommand;
        /// <summary>
        /// Kept so Destroy can remove exactly this subscription.
        /// </summary>
        private SubscriptionToken _sentPackageUpdateToken;

        private readonly DelegateCommand _searchCommand;
        private readonly DelegateCommand _cancelSearchCommand;
        private string _searchTerm;
        private bool _canSearch;
        private bool _isSearching;
        private readonly IMainThread _mainThread;

        private SubscriptionToken _settingsSubscriptionToken;

        public SentPackagesViewModel(ISentPackageService sentPackageService,
            INavigationService navigationService,
            IDeviceServices deviceServices,
            IEventAggregator eventAggregator,
            ILogger logger,
            IStringLocalizer localizer,
            IAnalyticsService analyticsService, IMainThread mainThread)
            : base(navigationService, deviceServices, logger, localizer)
        {
            _sentPackageService = sentPackageService;
            _deviceServices = deviceServices;
            _eventAggregator = eventAggregator;
            _logger = logger;
            _localizer = localizer;
            _analyticsService = analyticsService;
            _mainThread = mainThread;
            _refreshCommand = new DelegateCommand(async () => await Refresh());

            _searchCommand = new DelegateCommand(async () => await SearchSentPackages());
            // ObservesCanExecute re-evaluates the command whenever IsSearching changes, so cancel
            // is only enabled after a search has completed.
            _cancelSearchCommand = new DelegateCommand(async () => await CancelSearch())
                .ObservesCanExecute(() => IsSearching);

            // Scroll loads append to whatever is already in Items, because GetMoreMessages starts
            // at Items.Count.
            Items = new InfiniteScrollCollection<SentPackageListItemViewModel>
            {
                OnLoadMore = async () =>
                {
                    try
                    {
                        IsLoadingMore = true;

                        // We don't want the excess loading circle from showing too
                        // briefly since messages load so quickly
                        await Task.Delay(50);

                        return await GetMoreMessages(_pageSize);
                    }
                    finally
                    {
                        // Resetting the flag in finally matters because OnCanLoadMore checks it;
                        // if it stayed true after a failure, scrolling would stop loading for
                        // good.
                        IsLoadingMore = false;
                    }
                },
                OnCanLoadMore = () => _hasMore && !IsLoadingMore
            };

            _sentPackageUpdateToken = _eventAggregator.GetEvent<SentPackageChangeEvent>().Subscribe(SentPackageUpdated);
            _settingsSubscriptionToken = _eventAggregator.GetEvent<OpenSettingsPageEvent>()
                .Subscribe(OpenSettingsPage);
        }

        /// <summary>
        /// Reloads the first page and then clears IsSearching, which disables the cancel command.
        /// The reload still goes through GetRange, so it uses whatever SearchTerm holds at that
        /// moment.
        /// </summary>
        private async Task CancelSearch()
        {
            await Refresh();
            IsSearching = false;
        }

        private async Task SearchSentPackages()
        {
            // When offline, the current list is left untouched and only an alert is shown.
            if (!_deviceServices.Settings.HasInternetConnectivity())
            {
                IsBusy = false;
                _logger.FailedToRefreshSentPackages();
                await _mainThread.InvokeOnMainThreadAsync(() =>
                {
                    _deviceServices.Messaging.ShowOfflineAlert(_localizer, "Failed to refresh Sent Packages");
                });
                return;
            }

            // Clearing first makes LoadPage start at offset 0, so the search results replace the
            // list instead of being appended to it.
            Items.Clear();
            await LoadPage();
            IsSearching = true;

            await _analyticsService.RaiseEvent("SentPackageSearchPerformed", null);
        }

        /// <summary>
        /// Returns the task directly rather than awaiting it. In the offline branch the alert is
        /// posted with BeginInvoke, so the returned task finishes without waiting for the alert to
        /// be shown.
        /// </summary>
        private Task Refresh()
        {
            if (!_deviceServices.Settings.HasInternetConnectivity())
            {
                IsBusy = false;
                _logger.FailedToRefreshSentPackages();
                return Task.Run(() =>
                {
                    _mainThread.BeginInvokeOnMainThread(() =>
                    {
                        _deviceServices.Messaging.ShowOfflineAlert(_localizer, "Failed to refresh Sent Packages");
                    });
                });
            }

            Items.Clear();
            return LoadPage();
        }

        /// <summary>
        /// Uses async void because it is an event aggregator callback. A developer payload opens
        /// the tools page; otherwise the settings page opens with the payload's view model id.
        /// </summary>
        private async void OpenSettingsPage(OpenSettingsPageEventPayload payload)
        {

            if (payload.DeveloperPage)
            {
                await NavigationService.NavigateAsync("DeveloperToolsPage");
            }
            else
            {
                await NavigationService.NavigateAsync("SettingsPage",
                    CreateNavigationParams(new SettingsNavigationInfo(payload.ViewModelId)), false, false);
            }
        }

        public async void OnNavigatedTo(INavigationParameters navigationParameters)
        {
            // Returning via back navigation keeps the existing list and scroll position instead of
            // reloading.
            if (navigationParameters?.GetNavigationMode() == NavigationMode.Back)
            {
                return;
            }

            // The first page loads before the total is known, so GetRange compares against a total
            // of 0 and sets _hasMore to false. The assignment below replaces that value.
            await LoadPage();

            await _analyticsService.RaiseEvent("SentPackagesOpened", null);

            // A failed count is ignored on purpose; the total keeps its previous value, which is 0
            // on the first visit.
            try
            {
                _totalSentCount = await _sentPackageService.GetTotalCount();
            }
            catch (Exception)
            {
            }

            // For example, a total of 0 turns off infinite scroll, and search is then only offered
            // if the first page returned items.
            _hasMore = _totalSentCount > 0;
            CanSearch = _hasMore || Items.Any(); ;
        }

        public void OnNavigatedFrom(INavigationParameters navigationParameters)
        {
        }

        public Task RevokePackage(Guid mediaId)
        {
            return SetPackageStatus(mediaId, PackageStatus.Revoked);
        }

        public Task ActivatePackage(Guid mediaId)
        {
            return SetPackageStatus(mediaId, PackageStatus.Active);
        }

        /// <summary>
        /// Finds the matching list item by MediaId; changes for packages that are not loaded are
        /// ignored.
        /// </summary>
        private void SentPackageUpdated(ISentPackage changedPackageDetails)
        {
            var package = Items.FirstOrDefault(p => p.MediaId == changedPackageDetails.MediaId);
            package?.Update(changedPackageDetails);
        }

        private SentPackageListItemViewModel ToUiModel(ISentPackage package)
        {
            return new SentPackageListItemViewModel(package)
            {
                ActivateHandler = this,
                RevokeHandler = this
            };
        }

        /// <summary>
        /// Loads one page starting at the current item count. The fetch runs on a background
        /// thread, and the items are added on the main thread because Items is bound to the UI.
        /// Exceptions are swallowed because GetRange has already shown an alert before rethrowing.
        /// </summary>
        private async Task LoadPage()
        {
            try
            {
                IsLoading = true;
                var start = Items.Count;

                await Task.Run(async () =>
                {
                    try
                    {
                        var range = await GetRange(start, _pageSize);
                        var newItems = range;

                        await _mainThread.InvokeOnMainThreadAsync(() =>
                        {
                            Items.AddRange(newItems);
                            HasItems = Items.Any();
                        });
                    }
                    catch
                    {
                        // Ignore exception gracefully
                    }
                });
            }
            finally
            {
                // Clears both flags even when the fetch fails, so the view never stays stuck
                // showing a spinner.
                IsLoading = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns an empty list on failure, so the scroll collection adds nothing and the user
        /// just sees the alert raised by GetRange.
        /// </summary>
        private async Task<IEnumerable<SentPackageListItemViewModel>> GetMoreMessages(int pageSize)
        {
            try
            {
                return await GetRange(Items.Count, pageSize);
            }
            catch (Exception)
            {
                return new List<SentPackageListItemViewModel>();
            }
        }

        /// <summary>
        /// Unfiltered paging works out whether more pages exist from the total count, while search
        /// relies on the service's HasMoreResults flag.
        /// </summary>
        private async Task<IEnumerable<SentPackageListItemViewModel>> GetRange(int start, int count)
        {
            try
            {
                IEnumerable<ISentPackage> result;
                if (string.IsNullOrEmpty(SearchTerm))
                {
                    result = await _sentPackageService.GetSentPackages(start, count);

                    // Items does not yet include this result. For example, 20 loaded, 20 returned
                    // and a total of 45 gives 40 < 45, so more pages exist.
                    _hasMore = (Items.Count + result.Count()) < _totalSentCount;
                }
                else
                {
                    var searchResult = await _sentPackageService.SearchSentPackages(start, count, SearchTerm);
                    result = searchResult.Packages;
                    _hasMore = searchResult.HasMoreResults;
                }
                // The projection is deferred, so ToUiModel runs when the caller enumerates the
                // result, for example in AddRange.
                return result.Select(ToUiModel);
            }
            catch (TokenExpiredException)
            {
                // On an expired token, shows the session alert on the main thread. Its callback
                // sends the user to the identity page with the stored email and server, no
                // password, and the token-update flag. The exception is rethrown so callers stop
                // loading.
                await _mainThread.InvokeOnMainThreadAsync(() =>
                {
                    _logger.LogInformation(CoreLoggingEventCodes.TokenExpired, "Token expired, authentication is required");
                    _deviceServices.Messaging.ShowSessionExpiredAlert(_localizer, async () =>
                    {
                        var userCredentials = await _deviceServices.Credentials.GetCredentials(CredentialType.Obrabex);
                        var info = new ObrabexIdentityNavigationInfo(
                            new Credentials(userCredentials.Email, null, userCredentials.Server),
                            AuthFlags.IsUpdatingToken);

                        await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                            CreateNavigationParams(info));
                    });
                });

                throw;
            }
            catch (Exception)
            {
                // For any other failure, shows the offline alert and rethrows, leaving each caller
                // to decide whether to swallow the error or return an empty page.
                await _mainThread.InvokeOnMainThreadAsync(() =>
                {
                    _deviceServices.Messaging.ShowOfflineAlert(_localizer,
                        _localizer.Localize("Failed to load more messages"));
                });
                throw;
            }
        }

        /// <summary>
        /// Called from the SelectedItem setter, which cannot await, so it is async void.
        /// </summary>
        private async void OpenSelectedMessage()
        {
            if (SelectedItem != null)
            {
                await NavigationService.NavigateAsync("SentPackagePropertiesPage",
                    CreateNavigationParams(SelectedItem));
            }
        }

        /// <summary>
        /// Updates the server first and changes the local item's status only if that call succeeds.
        /// Failures are logged and shown to the user, and are not rethrown to the caller.
        /// </summary>
        private async Task SetPackageStatus(Guid mediaId, PackageStatus packageStatus)
        {
            try
            {
                await _sentPackageService.SetPackageStatus(mediaId, packageStatus);
                var package = Items.FirstOrDefault(package => package.MediaId == mediaId);
                if (package != null)
                {
                    package.Status = packageStatus;
                }
            }
            catch (Exception e)
            {
                _logger.FailedToChangePackageStatus(e, mediaId);

                _deviceServices.Messaging.ShowAlert(
                    title: _localizer.Localize("Error"),
                    message: _localizer.Localize(
                        "Failed to change the package's status. please check your internet connection and try again"),
                    firstButtonAction: new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        public string SearchTerm
        {
            get => _searchTerm;
            set => SetProperty(ref _searchTerm, value);
        }

        public bool HasItems
        {
            get => _hasItems;
            set => SetProperty(ref _hasItems, value);
        }

        public bool CanSearch
        {
            get => _canSearch;
            set => SetProperty(ref _canSearch, value);
        }

        public bool IsSearching
        {
            get => _isSearching;
            set => SetProperty(ref _isSearching, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsLoadingMore
        {
            get => _isLoadingMore;
            set => SetProperty(ref _isLoadingMore, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Moves the IsSelected flag from the old item to the new one and then opens the selected
        /// package. Setting null only deselects, because OpenSelectedMessage does nothing when
        /// nothing is selected.
        /// </summary>
        public SentPackageListItemViewModel SelectedItem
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

                    SetProperty(ref _selected, value);

                    if (_selected != null)
                    {
                        _selected.IsSelected = true;
                    }
                    OpenSelectedMessage();
                }
            }
        }

        public InfiniteScrollCollection<SentPackageListItemViewModel> Items { get; set; }

        public ICommand RefreshCommand => _refreshCommand;

        public ICommand SearchCommand => _searchCommand;

        public ICommand CancelSearchCommand => _cancelSearchCommand;
        
        /// <summary>
        /// Unsubscribes both handlers so the event aggregator stops calling into this instance
        /// after its page is destroyed.
        /// </summary>
        public void Destroy()
        {
            _eventAggregator.GetEvent<SentPackageChangeEvent>().Unsubscribe(_sentPackageUpdateToken);
            _eventAggregator.GetEvent<OpenSettingsPageEvent>().Unsubscribe(_settingsSubscriptionToken);
        }
    }
}
