// Stand-in for Android.App notifications (Mono.Android): channels, Notification, PendingIntent and the
// NotificationManager, which shows a posted notification by printing it.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
    }

    public enum NotificationVisibility
    {
        Secret = -1,
        Private = 0,
        Public = 1,
    }

    public enum NotificationPriority
    {
        Min = -2,
        Low = -1,
        Default = 0,
        High = 1,
        Max = 2,
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2,
        Lights = 4,
        All = -1,
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        UpdateCurrent = 0x8000000,
        Immutable = 0x4000000,
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; }

        public NotificationImportance Importance { get; }

        public string Description { get; set; }
    }

    public class Notification : Java.Lang.Object
    {
        public NotificationDefaults Defaults { get; set; }

        internal string ChannelId { get; set; }

        internal string Title { get; set; }

        internal string Text { get; set; }

        internal string SubText { get; set; }

        internal PendingIntent ContentIntent { get; set; }
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent, PendingIntentFlags flags)
        {
            Intent = intent;
            Flags = flags;
        }

        internal Intent Intent { get; }

        internal PendingIntentFlags Flags { get; }

        /// <summary>
        /// The context and requestCode are ignored, and each call makes a new PendingIntent; on
        /// Android the request code tells apart pending intents whose intents are otherwise equal.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(intent, flags);
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // A known id is replaced outright here; Android keeps an existing channel, updating
            // only some settings such as its name.
            lock (Channels) Channels[channel.Id] = channel;
        }

        /// <summary>Posts (or replaces) notification <paramref name="id"/>: the stand-in shade prints it.</summary>
        public void Notify(int id, Notification notification)
        {
            lock (Channels)
            {
                if (!Channels.ContainsKey(notification.ChannelId ?? string.Empty))
                {
                    Console.WriteLine($"[notification {id}] dropped: channel {notification.ChannelId} does not exist");
                    return;
                }
            }

            var text = string.Join(" - ", new[] { notification.Text, notification.SubText }).Trim(' ', '-');
            Console.WriteLine($"[notification {id}] {notification.Title}: {text}");
        }
    }
}
