// Stand-in for the OS's side of Android.App (Mono.Android): the process's main thread, its activity stack,
// services, scheduled jobs and system services. The launcher sets DataDir and Restrictions, then starts the first intent;
// every lifecycle step runs on the main looper in the device's order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App.Job;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views.InputMethods;

namespace Android.App
{
    static class ActivityThread
    {
        static readonly List<Activity> _stack = new List<Activity>();
        static readonly Dictionary<Type, Service> _services = new Dictionary<Type, Service>();
        static readonly Dictionary<string, Java.Lang.Object> _systemServices = new Dictionary<string, Java.Lang.Object>();
        static Handler _main;

        /// <summary>The app's data folder (files/, cache/ below it).</summary>
        internal static string DataDir { get; set; }

        /// <summary>Managed configuration (RestrictionsManager.ApplicationRestrictions).</summary>
        internal static Bundle Restrictions { get; set; } = new Bundle();

        /// <summary>The app's version name (the manifest's android:versionName).</summary>
        internal static string VersionName { get; set; }

        /// <summary>Raised when the last activity has finished: the app has left the screen.</summary>
        internal static event Action AllFinished;

        internal static Activity Top => _stack.LastOrDefault();

        /// <summary>The app is off the screen after the Home key (its activities stopped, the process kept).</summary>
        internal static bool InBackground { get; private set; }

        /// <summary>A service of the app still works: Android keeps the process for it.</summary>
        internal static bool ServicesRunning
        {
            get
            {
                lock (_services)
                {
                    return _services.Values.Any(s => s.Running);
                }
            }
        }

        /// <summary>Dialogs on show, topmost last.</summary>
        internal static List<Dialog> Dialogs { get; } = new List<Dialog>();

        internal static void Start(string dataDir, Bundle restrictions, string versionName)
        {
            DataDir = dataDir;
            Restrictions = restrictions;
            VersionName = versionName;
            _main = new Handler(Looper.MainLooper);
            var application = new Application();
            application.AttachBaseContext(new ContextImpl());
            Application.Context = application;

            // As in an app's process on a device, the home folder (Personal) is the files folder, with
            // LocalApplicationData (.local/share) in it, and the temporary folder is the cache folder.
            Environment.SetEnvironmentVariable("HOME", application.FilesDir.Path);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", application.FilesDir.Path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.CreateDirectory(Path.Combine(application.FilesDir.Path, ".local", "share"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("TMPDIR", application.CacheDir.Path + "/");
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            lock (_systemServices)
            {
                if (!_systemServices.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        Context.InputMethodService => new InputMethodManager(),
                        Context.JobSchedulerService => new JobScheduler(),
                        Context.NotificationService => new NotificationManager(),
                        Context.RestrictionsService => new RestrictionsManager(),
                        _ => null,
                    };
                    _systemServices[name] = service;
                }

                return service;
            }
        }

        internal static void StartActivity(Intent intent) => _main.Post(() => Launch(intent));

        internal static void Finish(Activity activity) => _main.Post(() => Destroy(activity, true));

        /// <summary>The Home key: the activity on top pauses and stops.</summary>
        internal static void Home() => _main.Post(() =>
        {
            if (Top != null && !InBackground)
            {
                InBackground = true;
                Top.PerformPause();
                Top.PerformStop();
            }
        });

        /// <summary>Back to the app (its icon or the recent apps): the activity on top restarts and resumes.</summary>
        internal static void Resume() => _main.Post(() =>
        {
            if (Top != null && InBackground)
            {
                InBackground = false;
                Top.PerformRestart();
                Top.PerformStart();
                Top.PerformResume();
            }
        });

        static void Launch(Intent intent)
        {
            var type = intent.ComponentType;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                Console.WriteLine($"[os] no activity of the app takes {intent}: another app would open it");
                return;
            }

            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            var previous = Top;
            var singleTop = attribute?.LaunchMode == LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop);
            var existing = attribute?.LaunchMode >= LaunchMode.SingleTask || intent.Flags.HasFlag(ActivityFlags.ClearTop)
                ? _stack.LastOrDefault(a => a.GetType() == type)
                : singleTop && previous?.GetType() == type ? previous : null;
            if (existing != null)
            {
                foreach (var above in _stack.Skip(_stack.IndexOf(existing) + 1).Reverse().ToList())
                {
                    Destroy(above, false);
                }

                if (existing != previous)
                {
                    existing.PerformStart();
                }
                else
                {
                    existing.PerformPause();
                }

                existing.PerformNewIntent(intent);
                existing.PerformResume();
                return;
            }

            previous?.PerformPause();
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Attach(new ContextImpl(), intent);
            _stack.Add(activity);
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
            if (previous != null)
            {
                if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                {
                    Destroy(previous, false);
                }
                else
                {
                    previous.PerformStop();
                }
            }
        }

        static void Destroy(Activity activity, bool resumeNext)
        {
            if (!_stack.Contains(activity))
            {
                return;
            }

            var wasTop = activity == Top;
            activity.IsFinishing = true;
            if (wasTop)
            {
                activity.PerformPause();
            }

            _stack.Remove(activity);
            if (resumeNext && wasTop && Top != null)
            {
                Top.PerformStart();
                Top.PerformResume();
            }

            activity.PerformStop();
            activity.PerformDestroy();
            activity.IsDestroyed = true;
            if (_stack.Count == 0)
            {
                AllFinished?.Invoke();
            }
        }

        internal static ComponentName StartService(Intent intent)
        {
            GetService(intent.ComponentType).Start(intent);
            return new ComponentName(Application.Context, intent.ComponentType);
        }

        /// <summary>Runs each job the app has scheduled, as the OS does when one is due: its JobService gets OnStartJob.</summary>
        internal static void RunJobs()
        {
            foreach (var job in ((JobScheduler)GetSystemService(Context.JobSchedulerService)).AllPendingJobs)
            {
                Console.WriteLine($"[os] runs job {job.Id} of {job.Service.ClassName}");
                var parameters = new JobParameters(job.Id);
                if (!((JobService)GetService(job.Service.Type)).OnStartJob(parameters))
                {
                    parameters.Finish();
                }
            }
        }

        static Service GetService(Type type)
        {
            lock (_services)
            {
                if (!_services.TryGetValue(type, out var service))
                {
                    service = (Service)Activator.CreateInstance(type);
                    service.AttachBaseContext(new ContextImpl());
                    _services[type] = service;
                }

                return service;
            }
        }
    }
}
