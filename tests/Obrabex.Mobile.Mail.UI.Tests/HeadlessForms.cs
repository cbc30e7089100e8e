using System;
using Obrabex.Mobile.Mail.UI.Styles;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

// The main loop is one for the process: tests that use it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrabex.Mobile.Mail.UI.Tests
{
    /// <summary>
    /// Xamarin.Forms on the headless platform, with an application whose resources are the app's light
    /// theme and its global styles (as the app merges them). Work runs on the main loop, as on the device.
    /// </summary>
    internal static class HeadlessForms
    {
        internal static void Run(Action action)
        {
            MainLoop.Post(() =>
            {
                if (Application.Current == null)
                {
                    Forms.Init(null, null);
                    Application.Current = new Application();
                    Application.Current.Resources.MergedDictionaries.Add(new LightTheme());
                    Application.Current.Resources.MergedDictionaries.Add(new Global());
                }

                action();
            });
            MainLoop.RunUntilIdle();
        }
    }
}
