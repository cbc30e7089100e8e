// Stand-in for Xamarin.Forms' Android platform entry (Xamarin.Forms.Forms in Xamarin.Forms.Platform.Android),
// here a headless platform: Init sets Device.PlatformServices, Device.Info and the system resources that
// Xamarin.Forms needs before an Application or page can be made. LoadApplication lets the application's
// pages appear and disappear as they come on show and go. Application.Properties are kept in
// FilesDirectory (the activity's FilesDir once Init is given one). As on the device, the host runs the
// start on the main thread: it posts it to MainLoop
// and runs the loop (MainLoop.Post(() => { Forms.Init(null, null); Forms.LoadApplication(new App()); });
// MainLoop.Run();), so that awaits in the application resume on the main thread.
using System;
using System.IO;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        // Where Application.Properties are saved; the host points it at the application's files folder.
        public static string FilesDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "xamarin-forms-headless");

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            if (activity != null)
                FilesDirectory = activity.FilesDir.Path;
            if (IsInitialized)
                return;
            Device.PlatformServices = new HeadlessPlatformServices();
            Device.Info = new HeadlessDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResourcesProvider>();
            DependencyService.Register<IDeserializer, HeadlessDeserializer>();
            IsInitialized = true;
        }

        public static void LoadApplication(Application application)
        {
            new PageTracker(application).Schedule();
        }
    }
}
