/*
 * Builds the sent-package properties screen from four tab view models that share this page's
 * services and navigation info. InitializeAsync runs the base setup, then creates the properties,
 * access list, access request and audit log tabs, initializes them one after another, and finally
 * raises an analytics event. If tab initialization throws TokenExpiredException, the page
 * navigates back and shows a session-expired alert. That alert's action reopens identity sign-in
 * using the stored OIDC email and server.
 */
using System;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.TabbedViewModels;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials.Interfaces;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// The generic argument types NavInfo, which supplies the MediaId and the navigation parameters
    /// passed to every tab.
    /// </summary>
    public class SentPackagePropertiesViewModel : ObrabexInitAsyncViewModel<SentPackageListItemViewModel>
    {
        private readonly ISentPackageService _sentPackageService;
        private readonly IMailEncryptionService _encryptionServices;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalyticsService _analyticsService;
        private readonly IMainThread _mainThread;

        private PropertiesTabViewModel _propertiesTabViewModel;
        private AccessListTabViewModel _accessListTabViewModel;
        private AccessRequestListTabViewModel _accessRequestListTabViewModel;
        private AuditLogTabViewModel _auditLogTabViewModel;

        public SentPackagePropertiesViewModel(INavigationService navigationService,
                                              ISentPackageService sentPackageService,
                                              IDeviceServices deviceServices,
                                              IMailEncryptionService encryptionService,
                                              IEventAggregator eventAggregator,
                                              IStringLocalizer localizer,
                                              ILogger logger,
                                              IAnalyticsService analyticsService,
                                              IMainThread mainThread)
            : base(navigationService, deviceServices, logger, localizer)
        {
            _encryptionServices = encryptionService;
            _eventAggregator = eventAggregator;
            _sentPackageService = sentPackageService;
            _analyticsService = analyticsService;
            _mainThread = mainThread;
        }

        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            // Runs before any tab is built, because the tabs read NavInfo and the services that
            // the constructor handed to the base.
            await base.InitializeAsync(parameters);

            PropertiesViewModel = new PropertiesTabViewModel(DeviceServices, _sentPackageService, _eventAggregator, _encryptionServices, Localizer, Logger, _analyticsService, _mainThread);

            AccessListViewModel = new AccessListTabViewModel(DeviceServices, _sentPackageService, Localizer, Logger, _analyticsService);

            // Receives the AccessListViewModel instance created just above, so the access list tab
            // must be built first; swapping the order would pass null.
            AccessRequestListViewModel = new AccessRequestListTabViewModel(
                   DeviceServices,
                   _sentPackageService,
                   Localizer,
                   Logger,
                   NavigationService,
                   AccessListViewModel,
                   _analyticsService,
                   _mainThread);

            // Besides its navigation parameters, the audit log tab is given NavInfo.MediaId
            // directly at construction.
            AuditLogViewModel = new AuditLogTabViewModel(
                    _sentPackageService,
                    DeviceServices,
                    Localizer,
                    Logger,
                    _mainThread,
                    NavInfo.MediaId
                    );

            await InitializeTabbedViewModels();

            // Raised even when the session has expired, because InitializeTabbedViewModels catches
            // TokenExpiredException and returns normally.
            await _analyticsService.RaiseEvent("SentPackageOpened", null);
        }

        private async Task InitializeTabbedViewModels()
        {
            try
            {
                // Tabs start in a fixed order, each with fresh parameters built from the same
                // NavInfo. Properties and audit log are awaited, while the two list tabs
                // initialize synchronously. If one throws, the tabs after it are left
                // uninitialized.
                await PropertiesViewModel.InitializeAsync(CreateNavigationParams(NavInfo));
                AccessListViewModel.Initialize(CreateNavigationParams(NavInfo));
                AccessRequestListViewModel.Initialize(CreateNavigationParams(NavInfo));
                await AuditLogViewModel.InitializeAsync(CreateNavigationParams(NavInfo));
            }
            catch (TokenExpiredException)
            {
                // The page is popped first, then there is a 100 ms pause. After that, logging and
                // the alert run on the main thread.
                await NavigationService.GoBackAsync();
                await Task.Delay(100);
                await _mainThread.InvokeOnMainThreadAsync(() =>
                {
                    Logger.LogInformation(CoreLoggingEventCodes.TokenExpired, "Token expired, authentication is required");
                    Obrabex.Mobile.Mail.Common.Extensions.Extensions.ShowSessionExpiredAlert(DeviceServices.Messaging, Localizer, async () =>
                    {
                        // Only the email and server of the stored OIDC credentials are reused; the
                        // password slot of the new Credentials is null.
                        var credentials = await DeviceServices.Credentials.GetCredentials(CredentialType.Oidc);
                        var profileCredentials = new ObrabexIdentityNavigationInfo(new Obrabex.Mobile.Common.Models.Credentials(credentials.Email, null, credentials.Server), AuthFlags.Oidc, null);
                        // The leading slash makes this an absolute Prism navigation, which
                        // replaces the navigation stack with the identity page.
                        await NavigationService.NavigateAsync("/NavigationPage/ObrabexIdentityPage",
                            CreateNavigationParams(profileCredentials));
                    });
                });
            }
        }

        /// <summary>
        /// Set only inside InitializeAsync; SetProperty raises change notification so bindings see
        /// each new tab instance.
        /// </summary>
        public PropertiesTabViewModel PropertiesViewModel
        {
            get { return _propertiesTabViewModel; }
            private set { SetProperty(ref _propertiesTabViewModel, value); }
        }

        public AccessListTabViewModel AccessListViewModel
        {
            get { return _accessListTabViewModel; }
            private set { SetProperty(ref _accessListTabViewModel, value); }
        }

        public AccessRequestListTabViewModel AccessRequestListViewModel
        {
            get { return _accessRequestListTabViewModel; }
            private set { SetProperty(ref _accessRequestListTabViewModel, value); }
        }

        public AuditLogTabViewModel AuditLogViewModel
        {
            get { return _auditLogTabViewModel; }
            private set { SetProperty(ref _auditLogTabViewModel, value); }
        }
    }
}
