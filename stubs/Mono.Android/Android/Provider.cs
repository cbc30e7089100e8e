// Stand-in for Android.Provider.Settings.Secure (Mono.Android): the device's ANDROID_ID, made once per data
// folder and kept in it, so a new data folder is a new device.
using System;
using System.IO;
using Android.Content;

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(ContentResolver resolver, string name)
            {
                if (name != AndroidId)
                {
                    return null;
                }

                var file = Path.Combine(App.ActivityThread.DataDir, "android_id");
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(App.ActivityThread.DataDir);
                    File.WriteAllText(file, Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 8).ToLowerInvariant());
                }

                return File.ReadAllText(file).Trim();
            }
        }
    }
}
