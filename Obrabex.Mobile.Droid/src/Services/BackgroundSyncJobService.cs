/*
 * The app's scheduled background work: MainActivity schedules this job, which Android runs about every
 * 15 minutes. Each run replays the requests queued while offline and fetches new mail through the
 * background sync service (which notifies of new mail), on a worker thread, and logs its result.
 */
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Droid.Helpers;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Ioc;

namespace Obrabex.Mobile.Droid.Services
{
    [Service(Permission = "android.permission.BIND_JOB_SERVICE")]
    public class BackgroundSyncJobService : JobService
    {
        private const int JobId = 1;
        private const long IntervalMillis = 15 * 60 * 1000;

        public static void Schedule(Context context)
        {
            var job = new JobInfo.Builder(JobId, new ComponentName(context, Java.Lang.Class.FromType(typeof(BackgroundSyncJobService))))
                .SetPeriodic(IntervalMillis)
                .Build();
            ((JobScheduler)context.GetSystemService(JobSchedulerService)).Schedule(job);
        }

        public override bool OnStartJob(JobParameters @params)
        {
            Task.Run(async () =>
            {
                var result = await ContainerLocator.Container.Resolve<IBackgroundSyncService>().PerformSync(true);
                LoggerProvider.GetLogger().LogInformation(CoreLoggingEventCodes.SyncEvents, "Background sync: {0}", result.Message);
                JobFinished(@params, false);
            });
            return true;
        }

        public override bool OnStopJob(JobParameters @params) => true;
    }
}
