// The Android host stand-in's launcher: it does the OS's part for the app. It starts the app's MainLauncher
// activity with an Intent made from its command line, gives the app its data folder (OBRABEX_DATA) and
// managed configuration (OBRABEX_MANAGED_CONFIG), runs the main thread, and stands in for the screen
// (see Screen): it prints the page on show after each change and takes typed commands from standard input,
// ending by itself when the input ends or the app's last activity finishes, once the app's services have ended.
//
//   dotnet run --project stubs/Launcher [-- [--app <assembly name or .dll>] [--view <file or URL>
//                                            | --send <file> | --send-multiple <file>...]]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public static class Program
    {
        const int SettleMilliseconds = 500;

        public static int Main(string[] args)
        {
            var appName = "Obrabex.Mobile.Droid";
            var options = args.ToList();
            var appIndex = options.IndexOf("--app");
            if (appIndex >= 0 && appIndex + 1 < options.Count)
            {
                appName = options[appIndex + 1];
                options.RemoveRange(appIndex, 2);
            }

            Assembly app;
            try
            {
                app = appName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                    ? Assembly.LoadFrom(Path.GetFullPath(appName))
                    : Assembly.Load(appName);
            }
            catch (FileNotFoundException)
            {
                Console.Error.WriteLine($"the app {appName} is not beside the launcher (give --app <path to its .dll>)");
                return 2;
            }

            var launcherActivity = LoadableTypes(app).FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (launcherActivity == null)
            {
                Console.Error.WriteLine($"{app.GetName().Name} has no activity with [Activity(MainLauncher = true)]");
                return 2;
            }

            var dataDir = Environment.GetEnvironmentVariable("OBRABEX_DATA");
            if (string.IsNullOrEmpty(dataDir))
            {
                dataDir = Path.Combine(Path.GetTempPath(), "obrabex-data");
            }

            var version = (app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? app.GetName().Version?.ToString())?.Split('+')[0];
            Looper.PrepareMainLooper(MainLoop.Post, () => MainLoop.IsMainThread);
            MainLoop.RunUntilIdle(0);
            ActivityThread.Start(Path.GetFullPath(dataDir), ReadManagedConfig(Environment.GetEnvironmentVariable("OBRABEX_MANAGED_CONFIG")), version);
            Console.WriteLine($"[os] {app.GetName().Name} {version}, data in {ActivityThread.DataDir}");

            Intent intent;
            try
            {
                intent = MakeIntent(launcherActivity, options);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }

            var finished = false;
            ActivityThread.AllFinished += () => finished = true;
            var screen = new Screen();
            var commands = ReadCommands();
            Console.WriteLine($"[os] commands: {Screen.Commands}, jobs");
            Console.WriteLine($"[os] starts {intent}");
            Application.Context.StartActivity(intent);

            var lastChange = Stopwatch.StartNew();
            var started = Stopwatch.StartNew();
            var waitUntil = TimeSpan.Zero;
            try
            {
                while (!finished)
                {
                    MainLoop.RunUntilIdle(50);
                    if (screen.Refresh())
                    {
                        lastChange.Restart();
                    }

                    if (lastChange.ElapsedMilliseconds < SettleMilliseconds || lastChange.Elapsed < waitUntil)
                    {
                        continue;
                    }

                    waitUntil = TimeSpan.Zero;
                    if (commands.TryTake(out var line, 100))
                    {
                        Console.WriteLine($"> {line}");
                        var command = line.Trim().Split(' ', 2)[0].ToLowerInvariant();
                        if (command == "quit")
                        {
                            break;
                        }

                        if (command == "wait")
                        {
                            waitUntil = TimeSpan.FromSeconds(double.TryParse(line.Trim().Split(' ', 2).ElementAtOrDefault(1), out var s) ? s : 1);
                        }
                        else if (command == "jobs")
                        {
                            ActivityThread.RunJobs();
                        }
                        else
                        {
                            screen.Execute(line.Trim());
                        }

                        lastChange.Restart();
                    }
                    else if (commands.IsCompleted && (screen.ShowsPage || started.Elapsed > TimeSpan.FromSeconds(20)))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("FATAL EXCEPTION: main");
                Console.WriteLine(ex);
                return 1;
            }

            // As Android keeps a process whose service runs, the launcher ends when the app's services have.
            if (ActivityThread.ServicesRunning)
            {
                Console.WriteLine("[os] the app's services run to their end");
            }

            while (ActivityThread.ServicesRunning)
            {
                MainLoop.RunUntilIdle(50);
                screen.Refresh();
            }

            Console.WriteLine(finished ? "[os] the app has finished" : "[os] end of input: the app is closed");
            return 0;
        }

        static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>No option: the launcher's MAIN intent; --view, --send, --send-multiple: what another app would send.</summary>
        static Intent MakeIntent(Type activity, List<string> options)
        {
            var intent = new Intent(Application.Context, activity);
            var option = options.FirstOrDefault();
            var values = options.Skip(1).ToList();
            switch (option)
            {
                case null:
                    // Android's home screen starts an app with the LAUNCHER category and the
                    // new-task flag as well as the MAIN action; this intent carries only the
                    // action.
                    return intent.SetAction(Intent.ActionMain);
                case "--view" when values.Count == 1:
                    var target = values[0];
                    return target.Contains("://")
                        ? intent.SetAction(Intent.ActionView).SetData(Android.Net.Uri.Parse(target))
                        : intent.SetAction(Intent.ActionView).SetData(FileUri(target)).SetType(MimeType(target));
                case "--send" when values.Count == 1:
                    return intent.SetAction(Intent.ActionSend).SetType(MimeType(values[0])).PutExtra(Intent.ExtraStream, FileUri(values[0]));
                case "--send-multiple" when values.Count > 0:
                    var types = values.Select(MimeType).Distinct().ToList();
                    return intent.SetAction(Intent.ActionSendMultiple)
                        .SetType(types.Count == 1 ? types[0] : types.Select(t => t.Split('/')[0]).Distinct().Count() == 1 ? types[0].Split('/')[0] + "/*" : "*/*")
                        .PutParcelableArrayListExtra(Intent.ExtraStream, values.Select(v => (IParcelable)FileUri(v)).ToList());
                default:
                    throw new ArgumentException("usage: Launcher [--app <assembly>] [--view <file or URL> | --send <file> | --send-multiple <file>...]");
            }
        }

        static Android.Net.Uri FileUri(string path)
        {
            if (!File.Exists(path))
            {
                throw new ArgumentException($"no such file: {path}");
            }

            return Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(path)));
        }

        static string MimeType(string path)
        {
            // Only these extensions get a type here. Android's MimeTypeMap knows many more (.mp3
            // gives audio/mpeg there), so any other file is sent as application/octet-stream.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".mp4":
                    return "video/mp4";
                case ".pdf":
                    return "application/pdf";
                case ".txt":
                    return "text/plain";
                case ".switch":
                    return "application/switch";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>Managed configuration from a file: a JSON object, or key=value lines (# starts a comment).</summary>
        static Bundle ReadManagedConfig(string file)
        {
            var bundle = new Bundle();
            if (string.IsNullOrEmpty(file))
            {
                return bundle;
            }

            var text = File.ReadAllText(file);
            if (text.TrimStart().StartsWith("{"))
            {
                // Every value goes into the bundle as a string. Android's managed configuration
                // keeps booleans and integers typed, but here a JSON true arrives as the text
                // "true", and so does a key=value line.
                foreach (var property in JsonDocument.Parse(text).RootElement.EnumerateObject())
                {
                    bundle.PutString(property.Name, property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText());
                }
            }
            else
            {
                foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                {
                    var parts = line.Split('=', 2);
                    bundle.PutString(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : string.Empty);
                }
            }

            Console.WriteLine($"[os] managed configuration from {file}: {string.Join(", ", bundle.KeySet())}");
            return bundle;
        }

        /// <summary>Standard input, line by line, read on its own thread; completes at the end of input.</summary>
        static BlockingCollection<string> ReadCommands()
        {
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                    {
                        lines.Add(line);
                    }
                }

                lines.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" }.Start();
            return lines;
        }
    }
}
