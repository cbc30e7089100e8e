/*
 * Starts the Android app once, in the static constructor, the way the launcher does, on a new data
 * folder. Each test then drives that same running app with intents, navigation, Home and Resume,
 * pending jobs, outbox syncs, the document picker and the durable request store. After every
 * intent or posted action the main loop is pumped until idle, so the app's work is done before the
 * asserts. Because all tests share one app, parallel runs are off and several tests undo what they
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.OS;
using Android.Widget;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Droid.Services;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.UI;
using Obrabex.Mobile.Mail.ViewModels;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrabex.Mobile.Droid.Tests
{
    /// <summary>The app, started once as the launcher starts it, on a new data folder.</summary>
    public class StartTests
    {
        /// <summary>
        /// One data folder for the whole class, because the app is started only once.
        /// </summary>
        static readonly string DataDir = Path.Combine(Path.GetTempPath(), "obx-droid-" + Guid.NewGuid().ToString("N"));

        static StartTests()
        {
            // The main looper must be prepared before ActivityThread starts, so activities post
            // their work to MainLoop.
            Looper.PrepareMainLooper(MainLoop.Post, () => MainLoop.IsMainThread);
            ActivityThread.Start(DataDir, new Bundle(), "1.0");
            // The folder is deleted at process exit, not per test, since the app keeps using it
            // across tests.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(DataDir, true);
            // The first start uses ActionMain on SplashActivity, as the launcher does.
            Send(new Intent(Application.Context, typeof(SplashActivity)).SetAction(Intent.ActionMain));
        }

        /// <summary>
        /// Resolved from the container on each use.
        /// </summary>
        static IEventAggregator Events => ContainerLocator.Container.Resolve<IEventAggregator>();

        /// <summary>What another app (or the launcher) sends, through SplashActivity as on a device.</summary>
        static void Send(Intent intent)
        {
            Application.Context.StartActivity(intent);
            // Pumps the main loop so the started activity handles the intent before the caller
            // asserts.
            MainLoop.RunUntilIdle(300);
        }

        static Android.Net.Uri NewFile(string name)
        {
            var path = Path.Combine(DataDir, name);
            // Each file holds its own name as text and is handed over as a file URI.
            File.WriteAllText(path, name);
            return Android.Net.Uri.FromFile(new Java.IO.File(path));
        }

        [Fact]
        public void ANewDataFolderStartsOnTheWelcomePage()
        {
            // With no stored configuration the first page is WelcomePage.
            Assert.IsType<WelcomePage>(Xamarin.Forms.Application.Current.MainPage);
        }

        [Fact]
        public void APackageViewedWhileRunningIsOpened()
        {
            OpenContainerStartupHint opened = null;
            // The subscription is made before sending, so the event raised while the intent is
            // handled is caught.
            Events.GetEvent<OpenContainerEvent>().Subscribe(hint => opened = hint);

            var package = NewFile("a.switch");
            Send(new Intent(Application.Context, typeof(SplashActivity)).SetAction(Intent.ActionView).SetData(package));

            // ActionView with a package URI raises OpenContainerEvent carrying that file's path.
            Assert.Equal(package.Path, opened?.ContainerPath);
        }

        [Fact]
        public void FilesSharedWhileRunningAreAttached()
        {
            AttachFilesStartupHint attached = null;
            Events.GetEvent<AttachFilesEvent>().Subscribe(hint => attached = hint);

            var files = new[] { NewFile("a.txt"), NewFile("b.png") };
            Send(new Intent(Application.Context, typeof(SplashActivity)).SetAction(Intent.ActionSendMultiple)
                .PutParcelableArrayListExtra(Intent.ExtraStream, files.Cast<IParcelable>().ToList()));

            // ActionSendMultiple with a list of stream URIs raises AttachFilesEvent with the paths
            // in the order sent.
            Assert.Equal(files.Select(f => f.Path), attached?.FilePaths);
        }

        [Fact]
        public void DecliningDeviceAuthenticationLeavesThePopupForTheNextPage()
        {
            // Navigation runs on the main loop, and the pump afterwards lets the popup appear on
            // the popup stack.
            MainLoop.Post(async () => await ContainerLocator.Container.Resolve<INavigationService>().NavigateAsync("EnableBioPopup",
                ObrabexViewModelBase.CreateNavigationParams(new EnableBioNavigationInfo("user@sample.example", "secret", "localhost", "ConfigureMailboxPage"))));
            MainLoop.RunUntilIdle(300);
            var popup = PopupNavigation.Instance.PopupStack.Single();

            MainLoop.Post(() => ((EnableBioViewModel)popup.BindingContext).SkipBioCommand.Execute(null));
            MainLoop.RunUntilIdle(300);

            Assert.Empty(PopupNavigation.Instance.PopupStack);
            var navigation = Xamarin.Forms.Application.Current.MainPage.Navigation;
            // Skipping closes the popup and pushes the page named in the navigation info as a
            // modal; it is popped again so later tests start from the same stack.
            Assert.IsType<ConfigureMailboxPage>(navigation.ModalStack.Last());
            MainLoop.Post(async () => await navigation.PopModalAsync());
            MainLoop.RunUntilIdle(300);
        }

        [Fact]
        public void TheNewMailNotificationOpensTheInbox()
        {
            var opened = false;
            Events.GetEvent<OpenInboxEvent>().Subscribe(() => opened = true);

            // The ViewMessage action sent to MainActivity must raise OpenInboxEvent.
            Send(new Intent(Application.Context, typeof(MainActivity)).SetAction("ViewMessage"));

            Assert.True(opened);
        }

        [Fact]
        public void TheBackgroundSyncIsTheAppsScheduledWork()
        {
            // Exactly one job is pending, and it is run by BackgroundSyncJobService.
            var job = Assert.Single(((JobScheduler)Application.Context.GetSystemService(Context.JobSchedulerService)).AllPendingJobs);

            Assert.Equal(typeof(BackgroundSyncJobService).FullName, job.Service.ClassName);
            Assert.IsType<BackgroundSyncService>(ContainerLocator.Container.Resolve<IBackgroundSyncService>());
        }

        [Fact]
        public void AMessageQueuedInTheOutboxStartsAnOutboxSync()
        {
            var outboxSync = new SlowOutboxSync();
            // The slow stub replaces the real outbox sync. Its Sync takes at least 300 ms, so the
            // loop below keeps pumping while services run.
            ContainerLocator.Current.RegisterInstance(typeof(IOutboxSyncService), outboxSync);
            var settings = ContainerLocator.Container.Resolve<IDeviceServices>().Settings;
            // Set on a pool thread and waited for, then announced through MailboxConfiguredEvent.
            Task.Run(() => settings.SetMailboxType(MailboxType.Exchange)).Wait();
            Events.GetEvent<MailboxConfiguredEvent>().Publish();
            var message = new MailMessage { Id = Guid.NewGuid().ToString("N"), Subject = "Hi", To = new[] { new MailRecipient("bob@example.com", "Bob") } };

            Task.Run(() => ContainerLocator.Container.Resolve<IMailboxProvider>().GetActiveMailbox().SendMessage(new SentMailMessage(message))).Wait();
            // Pumps until no service is running any more, so the sync it started has finished.
            while (ActivityThread.ServicesRunning)
            {
                MainLoop.RunUntilIdle(50);
            }

            Assert.True(outboxSync.Synced);
            // Removes the message and resets the mailbox type to None, so later tests see no
            // mailbox.
            ContainerLocator.Container.Resolve<IDeviceCache>().GetMailboxCache(string.Empty).GetOutbox().Remove(message.Id);
            Task.Run(() => settings.SetMailboxType(MailboxType.None)).Wait();
        }

        [Fact]
        public void HomeSyncsTheOutboxToItsEndAndResumeShowsTheAppAgain()
        {
            var outbox = new SlowOutboxSync();
            ContainerLocator.Current.RegisterInstance(typeof(IOutboxSyncService), outbox);
            var settings = ContainerLocator.Container.Resolve<IAppSettings>();

            // Home hides the app and lets the outbox sync run to its end; Resume makes the app
            // visible again.
            ActivityThread.Home();
            MainLoop.RunUntilIdle(100);
            Assert.False(settings.IsAppVisible);
            while (ActivityThread.ServicesRunning)
            {
                MainLoop.RunUntilIdle(50);
            }

            Assert.True(outbox.Synced);
            ActivityThread.Resume();
            MainLoop.RunUntilIdle(100);
            Assert.True(settings.IsAppVisible);
        }

        [Fact]
        public void AttachFileGetsTheFileNamedInTheDocumentPicker()
        {
            IEnumerable<IMailAttachment> attached = null;
            var file = NewFile("picked.txt");
            MainLoop.Post(() => ContainerLocator.Container.Resolve<IDeviceServices>().AttachmentHandler.AttachFileFromDevice(a => attached = a));
            MainLoop.RunUntilIdle(100);

            // The last dialog is the picker. Its text field is given the file path, and -1 is the
            // positive button.
            var picker = (AlertDialog)ActivityThread.Dialogs.Last();
            ((EditText)picker.View).Text = file.Path;
            picker.Click(-1);
            MainLoop.RunUntilIdle(300);

            // The attachment carries only the file name, not the full path.
            Assert.Equal("picked.txt", attached?.Single().Filename);
        }

        [Fact]
        public async Task DurableRequestsAreKeptInTheDataFolder()
        {
            await ContainerLocator.Container.Resolve<IDurableRequestStore>().AddRequest("mark as read", "MarkAsRead");

            // Stored requests end up in a blobs.json somewhere under the data folder.
            Assert.NotEmpty(Directory.GetFiles(DataDir, "blobs.json", SearchOption.AllDirectories));
        }

        sealed class SlowOutboxSync : IOutboxSyncService
        {
            /// <summary>
            /// Set only after the 300 ms delay, so it shows that a sync ran to its end.
            /// </summary>
            public bool Synced { get; private set; }

            public async Task Sync()
            {
                await Task.Delay(300);
                Synced = true;
            }
        }
    }
}
