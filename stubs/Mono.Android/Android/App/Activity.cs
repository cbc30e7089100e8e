// Stand-in for Android.App.Activity and Application (Mono.Android). The launcher's ActivityThread creates
// activities and calls their lifecycle methods in the device's order.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Activity : ContextWrapper
    {
        public Activity() : base(null)
        {
        }

        public Intent Intent { get; set; }

        public bool IsFinishing { get; internal set; }

        public bool IsDestroyed { get; internal set; }

        /// <summary>
        /// This stub always gives null. On Android, CurrentFocus is the view that has focus in the
        /// window, and it is null only when no view has focus.
        /// </summary>
        public View CurrentFocus => null;

        public Window Window { get; private set; }

        public Application Application => Application.Context as Application;

        internal void Attach(Context context, Intent intent)
        {
            AttachBaseContext(context);
            Intent = intent;
            Window = new Window(this);
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformRestart() => OnRestart();

        internal void PerformStart() => OnStart();

        internal void PerformResume() => OnResume();

        internal void PerformPause() => OnPause();

        internal void PerformStop() => OnStop();

        internal void PerformDestroy() => OnDestroy();

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void Finish() => ActivityThread.Finish(this);
    }

    public class Application : ContextWrapper
    {
        public Application() : base(null)
        {
        }

        /// <summary>The application context (Application.Context).</summary>
        public static Context Context { get; internal set; }
    }
}
