/*
 * The app's main activity, started by SplashActivity. It takes the managed configuration and the
 * device's language, turns the intent it was started with into a start hint (a secure package file
 * or link to open, files shared into the app to attach) and loads the mail app with the Android
 * initializer and schedules the background sync job. While the app runs, a new intent reaches the app
 * as an event instead, and the notification's "ViewMessage" opens the inbox. Leaving the screen marks
 * the app invisible (notifications are shown then) and starts an outbox sync, as does a message queued
 * in the outbox.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Obrabex.Mobile.DeviceServices.Droid;
using Obrabex.Mobile.Droid.Services;
using Obrabex.Mobile.Mail.App;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Messaging;
using Prism.Events;
using Prism.Ioc;
using Xamarin.Forms.Platform.Android;

namespace Obrabex.Mobile.Droid
{
    [Activity(Label = "Obrabex", Icon = "@drawable/icon", Theme = "@style/MainTheme", LaunchMode = LaunchMode.SingleTask,
              ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// The extra in which SplashActivity passes the files of a SEND_MULTIPLE.
        /// </summary>
        private const string SharedUrisExtra = "com.obrabex.switchdroid.uris";

        /// <summary>
        /// The action of the new mail notification's intent.
        /// </summary>
        private const string ViewMessageAction = "ViewMessage";

        public static void SetManagedConfig(ManagedConfiguration config)
        {
            ManagedConfigProvider.ManagedConfig = config;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var restrictionsManager = GetSystemService(RestrictionsService) as RestrictionsManager;
            SetManagedConfig(ManagedConfiguration.CreateFromAppRestrictions(restrictionsManager?.ApplicationRestrictions ?? new Bundle()));

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            var localize = new Localize();
            localize.SetLocale(localize.GetCurrentCultureInfo());
            LoadApplication(new App(new AndroidInitializer(), GetStartupHint(Intent)));
            BackgroundSyncJobService.Schedule(this);
            ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<MailboxConfiguredEvent>().Subscribe(SyncOutboxOnSend);
            SyncOutboxOnSend();
        }

        protected override void OnResume()
        {
            base.OnResume();
            ContainerLocator.Container.Resolve<IAppSettings>().IsAppVisible = true;
        }

        protected override void OnPause()
        {
            base.OnPause();
            ContainerLocator.Container.Resolve<IAppSettings>().IsAppVisible = false;
            StartService(new Intent(this, typeof(AndroidOutboxSyncDispatcher)));
        }

        /// <summary>
        /// A message queued in the active mailbox's outbox starts an outbox sync at once.
        /// </summary>
        private void SyncOutboxOnSend()
        {
            var mailbox = ContainerLocator.Container.Resolve<IMailboxProvider>().GetActiveMailbox();
            if (mailbox != null)
            {
                mailbox.SentMessageAdded -= OnSentMessageAdded;
                mailbox.SentMessageAdded += OnSentMessageAdded;
            }
        }

        private void OnSentMessageAdded(object sender, EventArgs e) => StartService(new Intent(this, typeof(AndroidOutboxSyncDispatcher)));

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            var eventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
            switch (GetStartupHint(intent))
            {
                case OpenContainerStartupHint openContainerHint:
                    eventAggregator.GetEvent<OpenContainerEvent>().Publish(openContainerHint);
                    break;

                case AttachFilesStartupHint attachFilesHint:
                    eventAggregator.GetEvent<AttachFilesEvent>().Publish(attachFilesHint);
                    break;

                default:
                    if (intent.Action == ViewMessageAction)
                    {
                        eventAggregator.GetEvent<OpenInboxEvent>().Publish();
                    }
                    break;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// VIEW of a package file or link: open it; SEND and SEND_MULTIPLE: compose with the files attached.
        /// </summary>
        private static object GetStartupHint(Intent intent)
        {
            switch (intent?.Action)
            {
                case Intent.ActionView when intent.Data != null:
                    return new OpenContainerStartupHint(ToPathOrLink(intent.Data));

                case Intent.ActionSend when intent.Data != null:
                    return new AttachFilesStartupHint(new[] { ToPathOrLink(intent.Data) });

                case Intent.ActionSendMultiple when intent.HasExtra(SharedUrisExtra):
                    return new AttachFilesStartupHint(intent.GetStringArrayExtra(SharedUrisExtra).Select(uri => ToPathOrLink(Android.Net.Uri.Parse(uri))).ToList());

                default:
                    return null;
            }
        }

        private static string ToPathOrLink(Android.Net.Uri uri)
        {
            return uri.Scheme == ContentResolver.SchemeFile ? uri.Path : uri.ToString();
        }
    }
}
