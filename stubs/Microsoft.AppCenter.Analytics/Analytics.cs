// Stand-in for App Center's Analytics: App Center is a cloud service, so an event is written to the app's
// log (the folder and file the app's logger writes) with its properties instead of being sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            var text = properties == null ? name : $"{name} {string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"))}";
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, $"log-{DateTime.UtcNow:yyyyMMdd}.txt"),
                $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [Information] analytics event: {text}{Environment.NewLine}");
        }
    }
}
