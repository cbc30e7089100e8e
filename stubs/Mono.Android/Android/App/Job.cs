// Stand-in for Android.App.Job (Mono.Android): the app's scheduled background work. JobScheduler keeps the jobs
// the app schedules; the OS (ActivityThread.RunJobs, the launcher's `jobs` command) runs them, each by handing
// OnStartJob to its JobService, and prints when a job finishes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.App.Job
{
    public abstract class JobService : Service
    {
        public abstract bool OnStartJob(JobParameters @params);

        public abstract bool OnStopJob(JobParameters @params);

        /// <summary>
        /// wantsReschedule is ignored here; on Android true asks the scheduler to run the job again
        /// later.
        /// </summary>
        public void JobFinished(JobParameters @params, bool wantsReschedule) => @params.Finish();

        internal override void Start(Intent intent)
        {
        }
    }

    public sealed class JobParameters : Java.Lang.Object
    {
        internal JobParameters(int jobId)
        {
            JobId = jobId;
        }

        public int JobId { get; }

        internal void Finish() => Console.WriteLine($"[os] job {JobId} finished");
    }

    public sealed class JobInfo : Java.Lang.Object
    {
        JobInfo(int id, ComponentName service, long intervalMillis)
        {
            Id = id;
            Service = service;
            IntervalMillis = intervalMillis;
        }

        public int Id { get; }

        public ComponentName Service { get; }

        public long IntervalMillis { get; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly int _id;
            readonly ComponentName _service;
            long _intervalMillis;

            public Builder(int jobId, ComponentName jobService)
            {
                _id = jobId;
                _service = jobService;
            }

            public Builder SetPeriodic(long intervalMillis)
            {
                _intervalMillis = intervalMillis;
                return this;
            }

            public JobInfo Build() => new JobInfo(_id, _service, _intervalMillis);
        }
    }

    public sealed class JobScheduler : Java.Lang.Object
    {
        public const int ResultSuccess = 1;

        readonly Dictionary<int, JobInfo> _jobs = new Dictionary<int, JobInfo>();

        public IList<JobInfo> AllPendingJobs
        {
            get
            {
                lock (_jobs)
                {
                    return _jobs.Values.ToList();
                }
            }
        }

        /// <summary>A job of the same id replaces the one before.</summary>
        public int Schedule(JobInfo job)
        {
            lock (_jobs)
            {
                _jobs[job.Id] = job;
            }

            // Every job is accepted here; Android's Schedule can return ResultFailure instead.
            return ResultSuccess;
        }
    }
}
