/*
 * Drives the subscription purchase screen. On forward navigation it loads the store's products,
 * wraps each in a view model and preselects the first; the subscribe command then buys the
 * selected one. Loading and purchasing both check connectivity first and stop with an offline
 * alert when there is none. Failures are sorted by exception type and end in an alert titled
 * "Subscription failed", except store errors that HandleStoreError treats as silent, such as a
 * user cancel. An expired token instead sends the user back and into a fresh sign-in.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common.Models;

#nullable enable

namespace Obrabex.Mobile.Mail.ViewModels
{
    public sealed class SubscriptionViewModel : ObrabexViewModelBase, INavigationAware
    {
        private readonly IDeviceServices _deviceServices;
        private readonly IStringLocalizer _localizer;
        private readonly ILogger _logger;
        private readonly DelegateCommand _openLegalHubCommand;
        private readonly DelegateCommand _purchaseCommand;
        private readonly ISubscriptionService _subscriptionService;
        /// <summary>
        /// Null until GetProducts succeeds, and it stays null when the store returns nothing or
        /// loading fails.
        /// </summary>
        private IList<InAppBillingProductViewModel>? _products;
        /// <summary>
        /// Set to the first product after loading; the purchase command is enabled only while this
        /// is non-null.
        /// </summary>
        private InAppBillingProductViewModel? _selectedProduct;

        public SubscriptionViewModel(ISubscriptionService subscriptionService, IDeviceServices deviceServices,
            INavigationService navigationService, IStringLocalizer localizer, ILogger logger) : base(navigationService)
        {
            _subscriptionService = subscriptionService;
            _deviceServices = deviceServices;
            _localizer = localizer;
            _logger = logger;

            // ObservesProperty re-queries CanPurchase whenever SelectedProduct raises a change, so
            // the subscribe button becomes enabled once products load.
            _purchaseCommand = new DelegateCommand
                (async () => await PurchaseSubscription(),
                    CanPurchase).ObservesProperty(() => SelectedProduct);

            _openLegalHubCommand = new DelegateCommand(async () => await NavigationService.NavigateAsync("LegalHubPage"));
        }

        public ICommand OpenLegalHub => _openLegalHubCommand;

        public IList<InAppBillingProductViewModel>? Products
        {
            get => _products;
            set => SetProperty(ref _products, value);
        }

        public InAppBillingProductViewModel? SelectedProduct
        {
            get => _selectedProduct;
            set => SetProperty(ref _selectedProduct, value);
        }

        public ICommand SubscribeCommand => _purchaseCommand;

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// Back navigation returns early, so the product list and the current selection are not
        /// reloaded.
        /// </summary>
        public async void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters.GetNavigationMode() == NavigationMode.Back)
                return;

            await GetProducts();
        }

        private bool CanPurchase() => _selectedProduct != null;

        /// <summary>
        /// Shows the offline alert itself before returning false, so callers only need to return.
        /// </summary>
        private bool CheckIfOnline()
        {
            if (!_deviceServices.Settings.HasInternetConnectivity())
            {
                _deviceServices.Messaging.ShowOfflineAlert(_localizer, _localizer.Localize("Unable to subscribe"));
                return false;
            }

            return true;
        }

        private async Task GetProducts()
        {
            if (!CheckIfOnline())
                return;

            try
            {
                var values = await _subscriptionService.GetProducts();

                // An empty result is thrown as a plain Exception so that it lands in the last
                // catch below, which logs it and shows the load-failure alert.
                if (values.Any())
                {
                    Products = values.Select(p => new InAppBillingProductViewModel(p, _localizer)).ToList();
                    SelectedProduct = Products.First();
                }
                else
                {
                    throw new Exception("Could not load any subscriptions from the store.");
                }
            }
            catch (SubscriptionServiceException e)
            {
                HandleSubscriptionServiceError(e);
            }
            catch (InAppBillingPurchaseException e)
            {
                HandleStoreError(e);
            }
            catch (Exception e)
            {
                _logger.FailedToLoadSubscriptionsFromTheStore(e);
                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Subscription failed"),
                    _localizer.Localize("An error occurred loading the subscriptions, please try again later."),
                    new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        /// <summary>
        /// Maps the store's error code to a user message. General billing errors reuse the
        /// exception's own text, payment, availability and ownership errors get localized text, and
        /// cancel, restore-failed and not-owned get an empty message.
        /// </summary>
        private void HandleStoreError(InAppBillingPurchaseException exception)
        {
            string? message = null;
            _logger.FailedMakingStoreApiCall(exception);
            switch (exception.PurchaseError)
            {
                case PurchaseError.BillingUnavailable:
                case PurchaseError.DeveloperError:
                case PurchaseError.GeneralError:
                    message = exception.Message;
                    break;
                case PurchaseError.PaymentNotAllowed:
                case PurchaseError.PaymentInvalid:
                    message =
                        _localizer.Localize("Subscription failed due to an issue with payment, please try again.");
                    break;
                case PurchaseError.ItemUnavailable:
                case PurchaseError.InvalidProduct:
                case PurchaseError.ProductRequestFailed:
                    message = _localizer.Localize("Subscription failed as the selected item is unavailable.");
                    break;
                case PurchaseError.AppStoreUnavailable:
                case PurchaseError.ServiceUnavailable:
                    message = _localizer.Localize("Subscription failed due to the store being unavailable.");
                    break;
                case PurchaseError.AlreadyOwned:
                    message = _localizer.Localize("Subscription failed as the item has already been purchased.");
                    break;
                case PurchaseError.UserCancelled:
                case PurchaseError.RestoreFailed:
                case PurchaseError.NotOwned:
                    message = string.Empty;
                    break;
            }

            // An empty message suppresses the alert, so UserCancelled shows nothing. A code not
            // listed leaves message null; the exception's text then decides, and if that text is
            // non-blank, HandlePurchasingError receives null and shows its default text.
            if (!string.IsNullOrWhiteSpace(message ?? exception.Message))
                HandlePurchasingError(message);
        }

        /// <summary>
        /// The exception's details are not shown; the user always gets the generic purchasing error
        /// text.
        /// </summary>
        private void HandleSubscriptionServiceError(SubscriptionServiceException e) => HandlePurchasingError();

        /// <summary>
        /// Pops this page first, then shows the session-expired alert. The alert's callback reads
        /// the stored credentials and opens the identity page with the email and server kept, null
        /// in the middle argument, and NoAttemptAutoAuth.
        /// </summary>
        private async Task HandleTokenExpiredException()
        {
            await NavigationService.GoBackAsync();
            _deviceServices.Messaging.ShowSessionExpiredAlert(_localizer, async () =>
            {
                var credentials = await _deviceServices.Credentials.GetCredentials(CredentialType.Obrabex);
                var nav = new ObrabexIdentityNavigationInfo(new Credentials(credentials.Email, null, credentials.Server),
                    AuthFlags.NoAttemptAutoAuth);

                await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                    CreateNavigationParams(nav));
            });
        }

        private async Task PurchaseSubscription()
        {
            // Guards a direct call made without a selection; the command itself is disabled in
            // that state.
            if (SelectedProduct == null)
                return;

            if (!CheckIfOnline())
                return;

            try
            {
                // A false result without an exception counts as a failed purchase and shows the
                // generic error.
                if (await _subscriptionService.PurchaseProduct(SelectedProduct.ProductId))
                    await NavigationService.NavigateAsync("SubscriptionCompletePage");
                else
                    HandlePurchasingError();
            }
            catch (TokenExpiredException)
            {
                // Caught before the general Exception handler, so an expired session leads to
                // sign-in again rather than to an error alert.
                await HandleTokenExpiredException();
            }
            catch (SubscriptionServiceException e)
            {
                // Only the purchase path logs service errors; GetProducts passes them straight to
                // the handler.
                _logger.SubscriptionServicePurchaseProductFailed(e);
                HandleSubscriptionServiceError(e);
            }
            catch (InAppBillingPurchaseException e)
            {
                HandleStoreError(e);
            }
            catch (Exception)
            {
                HandlePurchasingError();
            }
        }

        /// <summary>
        /// A blank or null message falls back to the generic localized text. The default "" means
        /// that callers who pass no message get that text.
        /// </summary>
        private void HandlePurchasingError(string? message = "")
        {
            if (string.IsNullOrWhiteSpace(message))
                message = _localizer.Localize(
                    "An error occurred when purchasing the subscription, please try again later.");

            _deviceServices.Messaging.ShowAlert(_localizer.Localize("Subscription failed"), message,
                new AlertAction(_localizer.Localize("Dismiss")));
        }
    }
}
