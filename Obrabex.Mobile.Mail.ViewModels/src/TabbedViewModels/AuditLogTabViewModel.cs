/*
 * Shows a page-by-page audit log for one media item, identified by the Guid passed to the
 * constructor. InitializeAsync and Refresh both go through LoadPage, which fetches up to _pageSize
 * events on a background task, appends them on the main thread and then reads the total event
 * count. Further pages come from the InfiniteScrollCollection's OnLoadMore handler, which
 * OnCanLoadMore allows by comparing the loaded count with that total. Fetch failures are logged
 * and shown as an offline alert rather than thrown.
 */
namespace Obrabex.Mobile.Mail.ViewModels.TabbedViewModels
{
    using System;
    using System.Threading.Tasks;
    using Obrabex.Mobile.Common.Contracts;
    using Obrabex.Mobile.Common.Models;
    using Obrabex.Mobile.Mail.Common;
    using Obrabex.Mobile.Mail.Common.Contracts;
    using Obrabex.Mobile.Mail.Common.Extensions;
    using Obrabex.Mobile.Mail.Common.Models;
    using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
    using Prism.Commands;
    using Prism.Navigation;
    using Xamarin.Essentials.Interfaces;

    public class AuditLogTabViewModel : ObrabexInitAsyncViewModel
    {
        private readonly ISentPackageService _sentPackageService;
        private readonly IStringLocalizer _localizer;
        private readonly ILogger _logger;
        private readonly IDeviceServices _deviceServices;
        private readonly IMainThread _mainThread;
        private readonly DelegateCommand _refreshCommand;
        private Guid _mediaId;
        /// <summary>
        /// Total number of events reported by the service. It stays 0 until the first LoadPage
        /// succeeds, so OnCanLoadMore returns false before then.
        /// </summary>
        private int _totalSentCount;
        private bool _hasItems;
        private bool _isBusy;
        private bool _isLoadingMore;
        /// <summary>
        /// Maximum number of events asked for in one request.
        /// </summary>
        private readonly int _pageSize = 20;
        private bool _isLoading = true;

        public AuditLogTabViewModel(
            ISentPackageService sentPackageService,
            IDeviceServices deviceServices,
            IStringLocalizer localizer,
            ILogger logger,
            IMainThread mainThread,
            Guid mediaId)
        {
            _mediaId = mediaId;
            _sentPackageService = sentPackageService;
            _deviceServices = deviceServices;
            _localizer = localizer;
            _logger = logger;
            _mainThread = mainThread;
            _refreshCommand = new DelegateCommand(async () => await Refresh());
            Items = new InfiniteScrollCollection<AuditEvent>();
            // Runs when the list asks for more. The returned events go back to the collection, and
            // any failure yields an empty list so scrolling does not throw.
            Items.OnLoadMore += async () =>
            {
                try
                {
                    IsLoadingMore = true;

                    // there is a delay in displaying the loading indicator in the top right
                    // so a small delay in fetching more events smooths this out
                    await Task.Delay(50);

                    return await GetMoreEvents();
                }
                catch (Exception ex)
                {
                    _logger.FailedToGetPacakgeEvents(ex, _mediaId.ToString());
                    _deviceServices.Messaging.ShowOfflineAlert(
                        _localizer,
                        _localizer.Localize("Failed to load more events"));

                    return new System.Collections.Generic.List<AuditEvent>();
                }
                finally
                {
                    // Cleared even after a failure, so OnCanLoadMore can allow a later attempt.
                    IsLoadingMore = false;
                }
            };
            // Allows another page only while fewer events are loaded than the service reports and
            // no load is running. For example, 40 loaded of 45 permits one more request at offset
            // 40, after which 45 < 45 is false.
            Items.OnCanLoadMore = () => Items.Count < _totalSentCount && !IsLoadingMore;
        }

        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            await LoadPage();
        }

        private async Task Refresh()
        {
            // Copy the current events so they can be put back if the reload produces nothing.
            var backupItems = new System.Collections.Generic.List<AuditEvent>(Items);

            Items.Clear();

            // LoadPage catches its own fetch errors and does not rethrow, so Refresh reaches the
            // check below even after a failure.
            await LoadPage();

            // Restore the earlier events instead of leaving the tab blank.
            if (Items.Count == 0)
            {
                Items.AddRange(backupItems);
                HasItems = Items.Count > 0;
            }
        }

        private async Task LoadPage()
        {
            try
            {
                IsLoading = true;

                // Fetches on a worker thread. The collection and HasItems are changed only inside
                // BeginInvokeOnMainThread, so they change on the main thread.
                await Task.Run(async () =>
                {
                    System.Collections.Generic.IEnumerable<AuditEvent> newItems;

                    try
                    {
                        // Items.Count is the offset: 0 on first load or after Refresh has cleared
                        // the list.
                        newItems = await _sentPackageService.GetAuditEvents(_mediaId, Items.Count, _pageSize);
                        _mainThread.BeginInvokeOnMainThread(() =>
                        {
                            Items.AddRange(newItems);

                            HasItems = Items.Count > 0;
                        });
                        // The total is read after the page, so a failed page fetch leaves
                        // _totalSentCount at its previous value.
                        _totalSentCount = await _sentPackageService.GetTotalEventsCount(_mediaId);
                    }
                    catch (Exception ex)
                    {
                        _logger.FailedToGetPacakgeEvents(ex, _mediaId.ToString());

                        _mainThread.BeginInvokeOnMainThread(() =>
                        {
                            _deviceServices.Messaging.ShowOfflineAlert(
                                    _localizer,
                                    _localizer.Localize("Failed to load audit logs"));
                        });
                    }
                });
            }
            finally
            {
                // Reached whether or not the fetch succeeded, because errors inside the task are
                // caught there.
                IsLoading = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Same query as LoadPage, but it returns the events to its caller, the OnLoadMore handler,
        /// instead of adding them itself.
        /// </summary>
        private Task<System.Collections.Generic.IEnumerable<AuditEvent>> GetMoreEvents()
        {
            return _sentPackageService.GetAuditEvents(_mediaId, Items.Count, _pageSize);
        }

        public bool HasItems
        {
            get => _hasItems;
            set => SetProperty(ref _hasItems, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public bool IsLoadingMore
        {
            get => _isLoadingMore;
            set => SetProperty(ref _isLoadingMore, value);
        }

        public InfiniteScrollCollection<AuditEvent> Items { get; set; }

        public System.Windows.Input.ICommand RefreshCommand => _refreshCommand;
    }
}
