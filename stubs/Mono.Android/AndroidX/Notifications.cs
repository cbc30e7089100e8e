// Stand-in for AndroidX.Core.App NotificationCompat and NotificationManagerCompat (Xamarin.AndroidX.Core):
// builds an Android.App.Notification and posts it through the NotificationManager, which prints it.
using Android.App;
using Android.Content;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public const string CategoryMessage = "msg";
        public const string CategoryEmail = "email";

        public class Builder : Java.Lang.Object
        {
            readonly Notification _notification = new Notification();

            public Builder(Context context, string channelId)
            {
                _notification.ChannelId = channelId;
            }

            /// <summary>
            /// The icon, auto-cancel, action, category, visibility and priority setters return the
            /// builder without storing anything, so the built Notification carries none of them.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentTitle(string title)
            {
                _notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _notification.Text = text;
                return this;
            }

            public Builder SetSubText(string text)
            {
                _notification.SubText = text;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel) => this;

            public Builder SetContentIntent(PendingIntent intent)
            {
                _notification.ContentIntent = intent;
                return this;
            }

            public Builder AddAction(int icon, string title, PendingIntent intent) => this;

            public Builder SetCategory(string category) => this;

            public Builder SetVisibility(int visibility) => this;

            public Builder SetPriority(int priority) => this;

            public Notification Build() => _notification;
        }
    }

    public sealed class NotificationManagerCompat : Java.Lang.Object
    {
        readonly NotificationManager _manager;

        NotificationManagerCompat(NotificationManager manager)
        {
            _manager = manager;
        }

        public static NotificationManagerCompat From(Context context) =>
            new NotificationManagerCompat((NotificationManager)context.GetSystemService(Context.NotificationService));

        public void Notify(int id, Notification notification) => _manager.Notify(id, notification);
    }
}
