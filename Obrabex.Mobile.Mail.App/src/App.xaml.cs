/*
 * The mail application. The platform head creates it with its platform initializer and a start hint
 * (a package to open, files to attach, or null). Prism's base constructor registers the platform's
 * and the app's types and then calls OnInitialized, which loads App.xaml and lets IAppStart pick the
 * first page. The app is also the IMailLifetime: AppOpened is raised when it comes back to the screen.
 */
using System;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.UI;
using Obrabex.Mobile.Mail.UI.Settings.Legal;
using Obrabex.Mobile.Mail.UI.TabbedViews;
using Obrabex.Mobile.Mail.ViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Obrabex.Mobile.Mail.ViewModels.Settings.Legal;
using Obrabex.Mobile.Mail.ViewModels.TabbedViewModels;
using Prism;
using Prism.DryIoc;
using Prism.Ioc;
using Prism.Plugin.Popups;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.App
{
    public partial class App : PrismApplication, IMailLifetime
    {
        /// <summary>
        /// The start hint, kept before the base constructor runs OnInitialized.
        /// </summary>
        private static object _startupHint;

        /// <summary>
        /// Raised only from OnResume in this class, after the base handling, so it does not fire
        /// when the app first starts.
        /// </summary>
        public event EventHandler AppOpened;

        /// <summary>
        /// The start hint goes through KeepStartupHint while the base constructor's arguments are
        /// evaluated, which is the only code that runs before that constructor calls OnInitialized.
        /// </summary>
        public App(IPlatformInitializer platformInitializer, object startupHint)
            : base(KeepStartupHint(platformInitializer, startupHint))
        {
        }

        /// <summary>
        /// Static because code in a base-constructor argument cannot reach the instance. The hint
        /// therefore lives in a single static field, and a second App built in the same process
        /// overwrites it.
        /// </summary>
        private static IPlatformInitializer KeepStartupHint(IPlatformInitializer platformInitializer, object startupHint)
        {
            // Stores the hint, null included, and returns the initializer unchanged for the base
            // constructor.
            _startupHint = startupHint;
            return platformInitializer;
        }

        /// <summary>
        /// Because this is async void, a failure in NavigateToFirstPage is not returned to Prism;
        /// it is raised on the UI synchronization context instead.
        /// </summary>
        protected override async void OnInitialized()
        {
            // Loads App.xaml first so that its resources exist before the first page is built.
            InitializeComponent();

            // The container is ready here because RegisterTypes ran before OnInitialized;
            // IAppStart resolves to a new MailStartup.
            await Container.Resolve<IAppStart>().NavigateToFirstPage(_startupHint);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Calls the base first and then notifies; with no subscribers the null-conditional
            // call does nothing.
            AppOpened?.Invoke(this, EventArgs.Empty);
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Every request for IMailLifetime gets this App, so AppOpened subscribers listen to
            // the running application.
            containerRegistry.RegisterInstance<IMailLifetime>(this);
            // Transient: each resolve builds a new MailStartup.
            containerRegistry.Register<IAppStart, MailStartup>();
            // Singleton: every page that asks for it shares one FolderViewModel.
            containerRegistry.RegisterSingleton<IFolderViewModel, FolderViewModel>();
            // Swaps in the popup-aware navigation service, which the popup views registered below
            // need in order to open and close through ordinary navigation calls.
            containerRegistry.RegisterPopupNavigationService();

            // Pages and their view models; the names differ from the page names, so each pair is given.
            containerRegistry.RegisterForNavigation<NavigationPage>();
            containerRegistry.RegisterForNavigation<WelcomePage, WelcomeViewModel>();
            containerRegistry.RegisterForNavigation<ObrabexIdentityPage, ObrabexIdentityViewModel>();
            containerRegistry.RegisterForNavigation<MainPage, MainPageViewModel>();
            containerRegistry.RegisterForNavigation<AuthenticatePage, AuthenticateViewModel>();
            containerRegistry.RegisterForNavigation<LoadingPage, LoadingViewModel>();
            containerRegistry.RegisterForNavigation<MessagesPage, MessagesViewModel>();
            containerRegistry.RegisterForNavigation<SentPackagesPage, SentPackagesViewModel>();
            containerRegistry.RegisterForNavigation<SentPackagePropertiesPage, SentPackagePropertiesViewModel>();
            containerRegistry.RegisterForNavigation<AccessRequestPage, AccessRequestViewModel>();
            containerRegistry.RegisterForNavigation<AccessDeniedPage, AccessDeniedViewModel>();
            containerRegistry.RegisterForNavigation<ComposePage, ComposeViewModel>();
            containerRegistry.RegisterForNavigation<EmailContentPage, EmailContentViewModel>();
            containerRegistry.RegisterForNavigation<ErrorPage, ErrorViewModel>();
            containerRegistry.RegisterForNavigation<OfflineErrorPage, OfflineErrorViewModel>();
            containerRegistry.RegisterForNavigation<PolicyNotesPage, PolicyNotesViewModel>();
            containerRegistry.RegisterForNavigation<MoveMessagePage, MoveMessageViewModel>();
            // No view model type is given, so Prism's view model locator decides by its naming
            // convention, as it does for NavigationPage above.
            containerRegistry.RegisterForNavigation<SettingsPage>();
            containerRegistry.RegisterForNavigation<DeveloperToolsPage, DeveloperToolsViewModel>();
            containerRegistry.RegisterForNavigation<DurableRequestsPage, DurableRequestsViewModel>();
            containerRegistry.RegisterForNavigation<ConfigureMailboxPage, ConfigureMailboxViewModel>();
            // Popups are registered the same way as pages, and each one is navigated to by its
            // class name, which is the default key.
            containerRegistry.RegisterForNavigation<ConfigureMailboxPopup, ConfigureMailboxPopupViewModel>();
            containerRegistry.RegisterForNavigation<ExchangeCredentialsPage, ExchangeCredentialsViewModel>();
            containerRegistry.RegisterForNavigation<NewAccountDetailsPage, NewAccountDetailsViewModel>();
            containerRegistry.RegisterForNavigation<ObrabexAccountActivationPage, ObrabexAccountActivationViewModel>();
            containerRegistry.RegisterForNavigation<ObrabexAccountRecoveryPage, ObrabexAccountRecoveryViewModel>();
            containerRegistry.RegisterForNavigation<EnableBioPopup, EnableBioViewModel>();
            containerRegistry.RegisterForNavigation<InAppEnableBioPopup, InAppEnableBioViewModel>();
            containerRegistry.RegisterForNavigation<DisableBioPopup, DisableBioViewModel>();
            containerRegistry.RegisterForNavigation<RequestAccountDeletionPopup, RequestAccountDeletionViewModel>();
            containerRegistry.RegisterForNavigation<IntuneSignInReminderPopup, IntuneSignInReminderViewModel>();
            containerRegistry.RegisterForNavigation<IntuneDenyExternalOpenPopup, IntuneDenyExternalOpenViewModel>();
            containerRegistry.RegisterForNavigation<SubscriptionPage, SubscriptionViewModel>();
            containerRegistry.RegisterForNavigation<SubscriptionCompletePage, SubscriptionCompleteViewModel>();
            containerRegistry.RegisterForNavigation<HelpPage, HelpViewModel>();
            containerRegistry.RegisterForNavigation<LegalHubPage, LegalHubViewModel>();
            containerRegistry.RegisterForNavigation<LegalPage, LegalViewModel>();
            containerRegistry.RegisterForNavigation<AppGuidePopup, AppGuidePopupViewModel>();
            // ChangelogViewModel backs both the page and the popup, and each navigation resolves
            // its own instance for the view being shown.
            containerRegistry.RegisterForNavigation<ChangelogPage, ChangelogViewModel>();
            containerRegistry.RegisterForNavigation<ChangelogPopup, ChangelogViewModel>();
        }
    }
}
