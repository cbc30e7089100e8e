/*
 * Sets up dependency injection for the Android Prism app. RegisterTypes is the
 * IPlatformInitializer entry point. It first calls RegisterServices for the production versions of
 * the swappable mail, encryption, ESI, analytics, authentication, billing, settings and credential
 * services, then adds the device, storage, sync, Exchange and durable-request services, which it
 * maps the same way whichever set is used. RegisterTestServices maps the swappable interfaces to
 * test implementations instead, so switching back ends means calling one method or the other while
 * the rest of RegisterTypes stays unchanged. Almost every mapping is a singleton, so one instance
 * is shared by everything that resolves it.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Droid.Services;
using Obrabex.Mobile.DeviceServices.Droid;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Logging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.Storage;
using Obrabex.Mobile.Mail.Storage.Services;
using Obrabex.Mobile.Mail.UI.Localization;
using Obrabex.Mobile.Mail.ViewModels;
using Obrabex.Mobile.Mail.UI;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.UI.Settings.Legal;
using Obrabex.Mobile.Services;
using Prism;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Essentials.Implementation;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Ews;
using Obrabex.Mobile.ESI;
using Obrabex.Mobile.Mail.Services.DurableRequests;
using Prism.Events;
using Plugin.InAppBilling;
using Plugin.StoreReview.Abstractions;
using Plugin.StoreReview;
using Obrabex.Mobile.DeviceServices.Droid.TestServices;
using Obrabex.Mobile.DeviceServices.Droid;
using Prism.DryIoc;

namespace Obrabex.Mobile.Droid
{
    public class AndroidInitializer : IPlatformInitializer
    {
        /// <summary>
        /// Maps the same interfaces as RegisterServices to test implementations but keeps the real
        /// AndroidDeviceServices and MailChangeLogProvider. Here ISentPackageService is a
        /// singleton, whereas the production set registers it as transient.
        /// </summary>
        void RegisterTestServices(IContainerRegistry containerRegistry)
        {
            //Device services             
            containerRegistry.RegisterSingleton<IDeviceServices, AndroidDeviceServices>();

            //Mail 
            containerRegistry.RegisterSingleton<IMailboxProvider, TestMailboxProvider>();
            containerRegistry.RegisterSingleton<IMailEncryptionService, TestEncryptionServices>();
            containerRegistry.RegisterSingleton<ISentPackageService, TestSentPackageService>();

            //Esi
            containerRegistry.RegisterSingleton<IEsiAccountServices, TestAccountServices>();
            containerRegistry.RegisterSingleton<IEsiTokenService, TestEsiTokenService>();
            containerRegistry.RegisterSingleton<IEsiTicketService, TestEsiTicketService>();

            //Other
            containerRegistry.RegisterSingleton<ISalesforceConnectorService, TestSalesforceConnectorService>();
            containerRegistry.RegisterSingleton<IAnalyticsEndpoint, TestAnalyticsEndpoint>();
            containerRegistry.RegisterSingleton<IReviewService, TestReviewService>();
            containerRegistry.RegisterSingleton<IFeatureManager, TestFeatureManager>();
            containerRegistry.RegisterSingleton<IMSALAuthenticationProvider, TestMSALAuthProvider>();
            containerRegistry.RegisterSingleton<IInAppBilling, TestInAppBilling>();
            containerRegistry.RegisterSingleton<IDeviceSettings, TestAndroidDeviceSettings>();
            containerRegistry.RegisterSingleton<ICredentialStore, TestAndroidCredentialStore>();

            containerRegistry.RegisterSingleton<IChangeLogProvider, MailChangeLogProvider>();
        }

        /// <summary>
        /// Production mappings for every interface that has a test counterpart. RegisterTypes calls
        /// this before its own shared registrations.
        /// </summary>
        void RegisterServices(IContainerRegistry containerRegistry)
        {
            //Device services             
            containerRegistry.RegisterSingleton<IDeviceServices, AndroidDeviceServices>();

            //Mail
            containerRegistry.RegisterSingleton<IMailboxProvider, Ews.MailboxProvider>();
            containerRegistry.RegisterSingleton<IMailEncryptionService, EsiEncryptionServices>();
            // Uses Register rather than RegisterSingleton, so each resolve creates a new
            // EsiSentPackageService instead of returning a shared one.
            containerRegistry.Register<ISentPackageService, EsiSentPackageService>();

            containerRegistry.RegisterSingleton<IEsiTokenService, EsiTokenService>();
            containerRegistry.RegisterSingleton<IMailEncryptionService, EsiEncryptionServices>();
            containerRegistry.RegisterSingleton<IEsiAccountServices, EsiAccountServices>();
            containerRegistry.RegisterSingleton<IEsiTicketService, EsiTicketService>();

            //Other
            containerRegistry.RegisterSingleton<ISalesforceConnectorService, SalesforceConnectorService>();
            containerRegistry.RegisterSingleton<IAnalyticsEndpoint, AppCentreAnalyticsEndpoint>();
            // Android-specific MSAL provider. The test set uses TestMSALAuthProvider for this
            // interface.
            containerRegistry.RegisterSingleton<IMSALAuthenticationProvider, AndroidMSALAuthenticationProvider>();
            // InAppBillingImplementation comes from the imported Plugin.InAppBilling package, and
            // StoreReviewImplementation from Plugin.StoreReview.
            containerRegistry.RegisterSingleton<IInAppBilling, InAppBillingImplementation>();
            containerRegistry.RegisterSingleton<IDeviceSettings, AndroidDeviceSettings>();
            containerRegistry.RegisterSingleton<ICredentialStore, AndroidCredentialStore>();

            containerRegistry.RegisterSingleton<IAnalyticsEndpoint, AppCentreAnalyticsEndpoint>();

            containerRegistry.RegisterSingleton<IReviewService, ReviewService>();
            // IStoreReview is registered only in this method, so code that resolves it directly
            // relies on RegisterServices being the method called.
            containerRegistry.RegisterSingleton<IStoreReview, StoreReviewImplementation>();
            containerRegistry.RegisterSingleton<IFeatureManager, FeatureManager>();

            // Change-log content comes from MailChangeLogProvider in both the production and the
            // test set.
            containerRegistry.RegisterSingleton<IChangeLogProvider, MailChangeLogProvider>();
        }

        /// <summary>
        /// Registers platform and application services
        /// </summary>
        /// <param name="containerRegistry"></param>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Runs first so the swappable services are registered before the shared ones below.
            // Replacing this call with RegisterTestServices changes only the mappings inside that
            // method.
            RegisterServices(containerRegistry);

            //Mail
            containerRegistry.Register<IStringLocalizer, ResourceResolver>();

            ///Settings
            containerRegistry.RegisterSingleton<IAppSettings, AppSettings>();

            // Logging
            containerRegistry.RegisterSingleton<ILogger, MailLogger>();


            //Storage
            containerRegistry.Register<IKeyStorage, SQLKeyStorage>();
            // Device crypto is a singleton while IKeyStorage above is transient, so each consumer
            // gets its own SQLKeyStorage but all of them share one AndroidDeviceCrypto.
            containerRegistry.RegisterSingleton<IDeviceCrypto, AndroidDeviceCrypto>();

            // Sync, subscription and analytics services are singletons, so any state they hold is
            // shared by every consumer for as long as the container lives.
            containerRegistry.RegisterSingleton<IOutboxSyncService, OutboxSyncService>();
            containerRegistry.RegisterSingleton<IBackgroundSyncService, BackgroundSyncService>();
            containerRegistry.RegisterSingleton<ISubscriptionService, SubscriptionService>();
            containerRegistry.RegisterSingleton<IAnalyticsService, AnalyticsService>();
            containerRegistry.RegisterSingleton<IResourceLoader, ResourceLoader>();

            //Device services          
            containerRegistry.RegisterSingleton<IDeviceStorage, AndroidDeviceStorage>();
            containerRegistry.RegisterSingleton<IDeviceCache, AndroidDeviceCache>();
            // AndroidDeviceCache is mapped under two interfaces through separate registrations, so
            // it serves as both the device cache and the key storage provider.
            containerRegistry.RegisterSingleton<IKeyStorageProvider, AndroidDeviceCache>();
            // Xamarin.Essentials implementations are bound to their interfaces so shared code gets
            // main-thread dispatch and device information through injection rather than static
            // calls.
            containerRegistry.RegisterSingleton<IMainThread, MainThreadImplementation>();
            containerRegistry.RegisterSingleton<IDeviceInfo, DeviceInfoImplementation>();

            // A single EventAggregator registration means events published by one component reach
            // subscribers that resolved it elsewhere.
            containerRegistry.RegisterSingleton<IEventAggregator, EventAggregator>();

            containerRegistry.RegisterSingleton<IGraphServiceClientFactory, GraphServiceClientFactory>();
            containerRegistry.RegisterSingleton<IBrowser, BrowserImplementation>();

            // Exchange
            containerRegistry.RegisterSingleton<IMailboxCredentialFactory, MailboxCredentialProviderFactory>();
            containerRegistry.RegisterSingleton<IExchangeOperations, ExchangeOperations>();
            containerRegistry.RegisterSingleton<IMailboxFolderFactory, MailboxFolderFactory>();

            // DurableRequest
            containerRegistry.RegisterSingleton<IDurableRequestStore, DurableRequestStore>();
            // The durable request pipeline consists of a store, a blob cache factory, a processor
            // factory and the queue processor, each registered as one shared instance.
            containerRegistry.RegisterSingleton<IBlobCacheFactory, BlobCacheFactory>();
            containerRegistry.RegisterSingleton<IDurableRequestProcessorFactory, DurableRequestProcessorFactory>();
            containerRegistry.RegisterSingleton<IDurableRequestQueueProcessor, DurableRequestQueueProcessor>();

            // DurableRequest Callbacks
            containerRegistry.RegisterSingleton<IDurableRequestCallbackHandler, DeleteCallbackHandler>();
            // Delete, mark-as and move handlers are all registered under the same callback handler
            // interface, each as its own singleton registration.
            containerRegistry.RegisterSingleton<IDurableRequestCallbackHandler, MarkAsCallbackHandler>();
            containerRegistry.RegisterSingleton<IDurableRequestCallbackHandler, MoveCallbackHandler>();

            // NotificationService
            containerRegistry.RegisterSingleton<IEwsPullNotifier, EwsPullNotifier>();

            // Biometric authentication uses the Android implementation whichever service set is
            // chosen, because it is registered outside both swappable methods.
            containerRegistry.RegisterSingleton<IBioAuthentication, AndroidBioImplementation>();

            // Device interaction
            containerRegistry.RegisterSingleton<IDeviceInteraction, AndroidDeviceInteraction>();
        }
    }
}
