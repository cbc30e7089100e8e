// Stand-in for Xamarin.Essentials.Platform (the Android build of Xamarin.Essentials): Init hooks Essentials
// to the app; CurrentActivity is the activity on top of the stand-in host's activity stack.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        static bool _initialized;

        public static Context AppContext => Application.Context;

        public static Activity CurrentActivity => _initialized ? ActivityThread.Top : null;

        public static void Init(Activity activity, Bundle bundle) => _initialized = true;

        public static void Init(Application application) => _initialized = true;

        /// <summary>The stand-in device asks for no runtime permission, so no answer ever comes back.</summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}
