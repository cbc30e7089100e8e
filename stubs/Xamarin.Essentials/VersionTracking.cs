// Stand-in for Xamarin.Essentials VersionTracking and Browser (the Android build of Xamarin.Essentials): the
// app's version is the version of the assembly its launcher activity lives in; a link opens in the
// device's browser, another app, so the stand-in only says which.
using System;
using System.Threading.Tasks;
using Android.App;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        public static string CurrentVersion => ActivityThread.VersionName;
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri));

        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine($"[browser] opens {uri}");
            return Task.CompletedTask;
        }
    }
}
