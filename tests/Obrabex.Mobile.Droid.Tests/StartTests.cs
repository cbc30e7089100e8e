using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.OS;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Droid.Services;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.UI;
using Prism.Events;
using Prism.Ioc;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrabex.Mobile.Droid.Tests
{
    /// <summary>The app, started once as the launcher starts it, on a new data folder.</summary>
    public class StartTests
    {
        static readonly string DataDir = Path.Combine(Path.GetTempPath(), "obx-droid-" + Guid.NewGuid().ToString("N"));

        static StartTests()
        {
            Looper.PrepareMainLooper(MainLoop.Post, () => MainLoop.IsMainThread);
            ActivityThread.Start(DataDir, new Bundle(), "1.0");
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(DataDir, true);
            Send(new Intent(Application.Context, typeof(SplashActivity)).SetAction(Intent.ActionMain));
        }

        static IEventAggregator Events => ContainerLocator.Container.Resolve<IEventAggregator>();

        /// <summary>What another app (or the launcher) sends, through SplashActivity as on a device.</summary>
        static void Send(Intent intent)
        {
            Application.Context.StartActivity(intent);
            MainLoop.RunUntilIdle(300);
        }

        static Android.Net.Uri NewFile(string name)
        {
            var path = Path.Combine(DataDir, name);
            File.WriteAllText(path, name);
            return Android.Net.Uri.FromFile(new Java.IO.File(path));
        }

        [Fact]
        public void ANewDataFolderStartsOnTheWelcomePage()
        {
            Assert.IsType<WelcomePage>(Xamarin.Forms.Application.Current.MainPage);
        }

        [Fact]
        public void APackageViewedWhileRunningIsOpened()
        {
            OpenContainerStartupHint opened = null;
            Events.GetEvent<OpenContainerEvent>().Subscribe(hint => opened = hint);

            var package = NewFile("a.switch");
            Send(new Intent(Application.Context, typeof(SplashActivity)).SetAction(Intent.ActionView).SetData(package));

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

            Assert.Equal(files.Select(f => f.Path), attached?.FilePaths);
        }

        [Fact]
        public void TheNewMailNotificationOpensTheInbox()
        {
            var opened = false;
            Events.GetEvent<OpenInboxEvent>().Subscribe(() => opened = true);

            Send(new Intent(Application.Context, typeof(MainActivity)).SetAction("ViewMessage"));

            Assert.True(opened);
        }

        [Fact]
        public void TheBackgroundSyncIsTheAppsScheduledWork()
        {
            var job = Assert.Single(((JobScheduler)Application.Context.GetSystemService(Context.JobSchedulerService)).AllPendingJobs);

            Assert.Equal(typeof(BackgroundSyncJobService).FullName, job.Service.ClassName);
            Assert.IsType<BackgroundSyncService>(ContainerLocator.Container.Resolve<IBackgroundSyncService>());
        }

        [Fact]
        public void AMessageQueuedInTheOutboxStartsAnOutboxSync()
        {
            var settings = ContainerLocator.Container.Resolve<IDeviceServices>().Settings;
            Task.Run(() => settings.SetMailboxType(MailboxType.Exchange)).Wait();
            Events.GetEvent<MailboxConfiguredEvent>().Publish();
            var message = new MailMessage { Id = Guid.NewGuid().ToString("N"), Subject = "Hi", To = new[] { new MailRecipient("bob@example.com", "Bob") } };

            Task.Run(() => ContainerLocator.Container.Resolve<IMailboxProvider>().GetActiveMailbox().SendMessage(new SentMailMessage(message))).Wait();

            // no Exchange account is signed in: the sync tries once and counts the attempt
            var outbox = ContainerLocator.Container.Resolve<IDeviceCache>().GetMailboxCache(string.Empty).GetOutbox();
            var watch = Stopwatch.StartNew();
            while (outbox.Get(message.Id)?.Attempt == 0 && watch.Elapsed.TotalSeconds < 20)
            {
                Thread.Sleep(50);
            }

            Assert.Equal(1, outbox.Get(message.Id)?.Attempt);
            outbox.Remove(message.Id);
            Task.Run(() => settings.SetMailboxType(MailboxType.None)).Wait();
        }
    }
}
