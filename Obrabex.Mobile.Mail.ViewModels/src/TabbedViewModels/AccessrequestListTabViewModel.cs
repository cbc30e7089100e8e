/*
 * Shows and acts on the pending access requests for one sent package within a tabbed view.
 * Initialize takes the package from the navigation info and loads its requests in the background.
 * Selecting a request opens a detail page, and the response returned on back navigation decides
 * whether that request is approved or denied. Approving adds the requester to the recipients held
 * by the shared AccessListTabViewModel and saves the new list through the package service, while
 * denying asks the service to delete the request. Both check connectivity first, remove the item
 * straight away, and put the earlier list back if the service call fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.Commands;
using Prism.Navigation;
using Xamarin.Essentials.Interfaces;

namespace Obrabex.Mobile.Mail.ViewModels.TabbedViewModels
{
    /// <summary>
    /// The generic arguments set the types of NavInfo, the package passed in, and NavBackInfo, the
    /// approve or deny response passed back from the detail page.
    /// </summary>
    public class AccessRequestListTabViewModel : ObrabexNavViewModel<SentPackageListItemViewModel, AccessRequestResponse>
    {
        private readonly IStringLocalizer _localizer;
        private readonly IDeviceServices _deviceServices;
        private readonly ISentPackageService _packageService;
        private readonly ILogger _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly DelegateCommand _refreshAccessRequestsCommand;
        /// <summary>
        /// Sibling tab whose Recipients collection is read and replaced when a request is approved,
        /// so both tabs show the same recipient list.
        /// </summary>
        private readonly AccessListTabViewModel _accessListTabViewModel;
        /// <summary>
        /// Assigned in Initialize and read by loading, approving and denying, so those paths depend
        /// on Initialize having run; its Recipients and ContainsAccessRequests are also written
        /// here.
        /// </summary>
        private SentPackageListItemViewModel _package;
        private AccessRequestListItemViewModel _selected;
        private bool _hasAccessRequest;
        private bool _isRefreshing;
        private bool _accessRequestError;
        private readonly IMainThread _mainThread;

        public AccessRequestListTabViewModel(
            IDeviceServices deviceServices,
            ISentPackageService packageService,
            IStringLocalizer localizer,
            ILogger logger,
            INavigationService navigationService,
            AccessListTabViewModel accessListTabViewModel,
            IAnalyticsService analyticsService,
            IMainThread mainThread) : base(navigationService)
        {
            _localizer = localizer;
            _deviceServices = deviceServices;
            _packageService = packageService;
            _logger = logger;
            _accessListTabViewModel = accessListTabViewModel;
            _analyticsService = analyticsService;
            _mainThread = mainThread;
            AccessRequests = new ObrabexObservableCollection<AccessRequestListItemViewModel>();
            // The refresh command loads with isInitialLoad false, so on failure it shows an alert
            // and sets the error flag only when nothing is cached.
            _refreshAccessRequestsCommand = new DelegateCommand(() => { LoadAccessRequests(); });
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);
            _package = NavInfo;
            // The first load only sets AccessRequestError on failure, without alerts.
            LoadAccessRequests(true);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Only a return from the detail page carries a response, so forward navigation does
            // not run the callback.
            if (parameters.GetNavigationMode() == NavigationMode.Back)
                OpenSelectedMessageCallBack(NavBackInfo);
        }

        #region Public Properties

        /// <summary>
        /// The packages Access Requests
        /// </summary>
        public ObrabexObservableCollection<AccessRequestListItemViewModel> AccessRequests { get; }

        /// <summary>
        /// Determines whether the sent package has any access requests
        /// </summary>
        public bool HasAccessRequest
        {
            get => _hasAccessRequest;
            set => SetProperty(ref _hasAccessRequest, value);
        }

        /// <summary>
        /// Determines whether the list is currently refreshing or not
        /// </summary>
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }

        /// <summary>
        /// Determines whether or not an error occured attempting to load the access requests
        /// </summary>
        public bool AccessRequestError
        {
            get => _accessRequestError;
            set => SetProperty(ref _accessRequestError, value);
        }

        public AccessRequestListItemViewModel SelectedItem
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    // The old item is unmarked before the swap, so at most one row shows as
                    // selected.
                    if (_selected != null)
                        _selected.IsSelected = false;

                    // The callback runs only when the value actually changes; for null it marks
                    // nothing, and OpenSelectedMessage then does nothing.
                    SetProperty(ref _selected, value, () =>
                    {
                        if (_selected != null) _selected.IsSelected = true;
                        OpenSelectedMessage();
                    });
                }
            }
        }

        #endregion

        #region Commands

        public ICommand RefreshAccessRequests => _refreshAccessRequestsCommand;

        #endregion

        private void ApproveAccessRequest(AccessRequestListItemViewModel accessRequest)
        {
            // Copied before removal so the catch block can restore the list exactly as it was.
            var currentRequests = new List<AccessRequestListItemViewModel>(AccessRequests);

            if (!_deviceServices.Settings.HasInternetConnectivity())
            {
                _deviceServices.Messaging.ShowOfflineAlert(_localizer, _localizer.Localize("Failed to approve access request."));
                return;
            }

            // The work runs in the background and is not awaited, so errors are handled inside the
            // lambda rather than by the caller.
            Task.Run(async () =>
            {
                try
                {
                    // The item is removed before the service call, so the list updates at once and
                    // is rolled back only if a later await throws.
                    RemoveItem(accessRequest);
                    await AddRecipient(new MailRecipient(accessRequest.EmailAddress, accessRequest.DisplayName));
                    await _analyticsService.RaiseEvent("SentPackageAction", new Dictionary<string, string>
                    {
                        { "SentPackageAccessRequest", "Approved" }
                    });
                }
                catch (Exception ex)
                {
                    _logger.FailedToApproveAccessRequest(ex, accessRequest.EmailAddress);
                    AccessRequests.ReplaceWith(currentRequests);
                    HasAccessRequest = AccessRequests.Any();
                    // Alerts are marshalled to the main thread because this code runs on a pool
                    // thread.
                    _mainThread.BeginInvokeOnMainThread(() =>
                        _deviceServices.Messaging.ShowAlert(_localizer.Localize("Failed to Approve Access Request"), _localizer.Localize("Access request could not be approved at this time. Please try again."), new AlertAction(_localizer.Localize("Dismiss"))));
                }
            });
        }

        private void DenyAccessRequest(AccessRequestListItemViewModel accessRequest)
        {
            var currentRequests = new List<AccessRequestListItemViewModel>(AccessRequests);
            if (!_deviceServices.Settings.HasInternetConnectivity())
            {
                _deviceServices.Messaging.ShowOfflineAlert(_localizer, _localizer.Localize("Failed to deny access request."));
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    RemoveItem(accessRequest);
                    // The current recipients, validity window, subject and classification go along
                    // with the request id for the deletion.
                    await _packageService.DeleteAccessRequest(_package.MediaId, new PackageProperties
                    {
                        Recipients = _package.Recipients,
                        ValidFromUtc = _package.ValidFromUtc,
                        ValidUntilUtc = _package.ValidUntilUtc,
                        Subject = _package.Subject,
                        ClassificationId = _package.ClassificationId,
                        ClassificationName = _package.ClassificationName,
                    }, accessRequest.Id);
                    await _analyticsService.RaiseEvent("SentPackageAction", new Dictionary<string, string>
                    {
                        { "SentPackageAccessRequest", "Denied" }
                    });
                }
                catch (Exception ex)
                {
                    _logger.FailedToDenyAccessRequest(ex, accessRequest.Id);
                    AccessRequests.ReplaceWith(currentRequests);
                    HasAccessRequest = AccessRequests.Any();
                    _mainThread.BeginInvokeOnMainThread(() =>
                        _deviceServices.Messaging.ShowAlert(_localizer.Localize("Failed to Deny Access Request"), _localizer.Localize("Access request could not be denied at this time. Please try again."), new AlertAction(_localizer.Localize("Dismiss"))));
                }
            });
        }

        /// <summary>
        /// async void, so an exception from navigation is not seen by the setter that triggered it.
        /// </summary>
        private async void OpenSelectedMessage()
        {
            if (SelectedItem != null)
                await NavigationService.NavigateAsync("AccessRequestPage",
                CreateNavigationParams(SelectedItem));
        }

        /// <summary>
        /// Any response other than Approve or Deny changes nothing and only clears the selection.
        /// </summary>
        private void OpenSelectedMessageCallBack(AccessRequestResponse isApproved)
        {
            if (isApproved == AccessRequestResponse.Approve)
            {
                ApproveAccessRequest(SelectedItem);
            }
            else if (isApproved == AccessRequestResponse.Deny)
            {
                DenyAccessRequest(SelectedItem);
            }

            // Clearing the selection lets the same row be tapped again, which would otherwise
            // cause no property change.
            if (SelectedItem.IsSelected)
                SelectedItem = null;
        }

        private async Task AddRecipient(MailRecipient newRecipient)
        {
            // If the address is already a recipient, nothing is sent, and the approval still
            // counts as a success and raises the analytics event.
            if (!_accessListTabViewModel.Recipients.Any(r => r.Address == newRecipient.Address))
            {
                // The array is one longer than the current list; with 3 recipients it has 4 slots,
                // indices 0 to 2 are copied, and the new recipient goes in slot 3.
                var newRecipients = new MailRecipientListItemViewModel[_accessListTabViewModel.Recipients.Count + 1];
                for (var i = 0; i < _accessListTabViewModel.Recipients.Count; i++)
                {
                    newRecipients[i] = _accessListTabViewModel.Recipients[i];
                }

                newRecipients[_accessListTabViewModel.Recipients.Count] = new MailRecipientListItemViewModel(_accessListTabViewModel, newRecipient);
                await UpdateRecipients(newRecipients);

                // Any half-typed address in the sibling tab's input is cleared once the list
                // changes.
                if (!string.IsNullOrEmpty(_accessListTabViewModel.NewRecipient))
                    _accessListTabViewModel.NewRecipient = string.Empty;
            }
        }

        private async Task UpdateRecipients(MailRecipientListItemViewModel[] newRecipients)
        {
            var coreRecipients = newRecipients.Select(r => r.ToCoreModel()).ToArray();
            // Only recipients and the validity dates are sent here. The service is called before
            // any local state changes, so a failure leaves both the package and the tab unchanged.
            await _packageService.UpdatePackageProperties(_package.MediaId,
                new PackageProperties { Recipients = coreRecipients, ValidFromUtc = _package.ValidFromUtc, ValidUntilUtc = _package.ValidUntilUtc });
            _package.Recipients = coreRecipients;
            // The sibling tab is updated only after the save succeeds.
            _accessListTabViewModel.Recipients.ReplaceWith(newRecipients);
        }

        private void LoadAccessRequests(bool isInitialLoad = false)
        {
            // Cleared first so a retry that succeeds hides any earlier error view.
            AccessRequestError = false;
            // When offline, the service is not called. On the first load only the error flag is
            // set; on a refresh an alert is shown, and the error view appears only if the list is
            // empty.
            if (!_deviceServices.Settings.HasInternetConnectivity())
            {
                if (isInitialLoad)
                {
                    AccessRequestError = true;
                }
                else
                {
                    _deviceServices.Messaging.ShowOfflineAlert(_localizer, _localizer.Localize("Failed to Load Access Requests"));

                    //If refresh and user doesn't have anything cached then breakout page
                    if (!AccessRequests.Any())
                        AccessRequestError = true;
                }
                // Stops the pull-to-refresh indicator on the offline path, which returns before
                // the finally block below.
                IsRefreshing = false;
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    // Select is lazy, so ToUiModel wraps each request only when ReplaceWith
                    // enumerates the sequence.
                    var accessRequests = (await _packageService.GetAccessRequests(_package.MediaId)).Select(ToUiModel);
                    AccessRequests.ReplaceWith(accessRequests);
                    HasAccessRequest = AccessRequests.Any();
                    // Keeps the package item's flag in step with the loaded list.
                    _package.ContainsAccessRequests = AccessRequests.Any();
                }
                catch (Exception ex)
                {
                    _logger.FailedToGetAccessRequests(ex, _package.MediaId);
                    // Failure handling follows the same rules as the offline branch, except that
                    // the alert is marshalled to the main thread.
                    if (isInitialLoad)
                    {
                        AccessRequestError = true;
                    }
                    else
                    {
                        _mainThread.BeginInvokeOnMainThread(() =>
                            _deviceServices.Messaging.ShowAlert(_localizer.Localize("Failed to Load Access Requests"), _localizer.Localize("Access requests could not be loaded at this time. Please try again."), new AlertAction(_localizer.Localize("Dismiss"))));

                        //If refresh and user doesn't have anything cached then breakout page
                        if (!AccessRequests.Any())
                            AccessRequestError = true;
                    }
                }
                finally
                {
                    // Runs on success and failure alike, so the refresh indicator never stays on
                    // after a background load.
                    IsRefreshing = false;
                }
            });
        }

        private AccessRequestListItemViewModel ToUiModel(IAccessRequest accessRequest)
        {
            return new AccessRequestListItemViewModel(accessRequest);
        }

        /// <summary>
        /// A null request removes nothing, but both flags are still recomputed from the current
        /// list.
        /// </summary>
        private void RemoveItem(AccessRequestListItemViewModel accessRequest)
        {
            if (accessRequest != null)
                AccessRequests.Remove(accessRequest);
            HasAccessRequest = AccessRequests.Any();
            _package.ContainsAccessRequests = AccessRequests.Any();
        }
    }
}
