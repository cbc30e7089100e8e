/*
 * Shows the Android system notification that tells the user about new mail or about mail the
 * gateway is holding for approval. The constructor registers a notification channel on Android 8
 * and later. ShowNewMessageNotification then picks the localized title and text, builds a
 * notification that reopens MainActivity, and posts it under one fixed ID. Nothing is posted while
 * the app is visible, and every failure is logged rather than thrown.
 */
using System;
using AndroidX.Core.App;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.DeviceServices.Droid;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Services;
using Xamarin.Essentials;
using Application = Xamarin.Forms.Application;

namespace Obrabex.Mobile.Droid.Services
{
    /// <summary>
    /// Native notification handler implementation for Android.
    /// </summary>
    public class AndroidNotifications: INotificationHandler
    {
        private readonly ILogger _logger;

        private readonly IStringLocalizer _localizer;

        private readonly IAppSettings _appSettings;

        /// <summary>
        /// True on Android 8 (API 26) and later, where notifications must belong to a channel; it
        /// also decides where the message text goes.
        /// </summary>
        private readonly bool _hasApi26;

        private const string ChannelName = "General";

        private const string ChannelId = "123";

        /// <summary>
        /// Every notification is posted under this one ID, so a new one replaces the previous one
        /// instead of stacking.
        /// </summary>
        private const int NewMessageNotification = 8970;

        public AndroidNotifications(ILogger logger, IStringLocalizer localizer, IAppSettings appSettings)
        {
            _logger = logger;
            _localizer = localizer;
            _appSettings = appSettings;
            _hasApi26 = Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O;
            if (_hasApi26)
            {
                var channel = new Android.App.NotificationChannel(ChannelId, ChannelName, Android.App.NotificationImportance.Default)
                {
                    Description = "New emails"
                };
                // Uses the current activity, or the app's context when none is current.
                // Registering a channel ID that already exists does not create a second channel.
                if ((Platform.CurrentActivity ?? Platform.AppContext).GetSystemService(Android.Content.Context.NotificationService) is Android.App.NotificationManager manager)
                {
                    manager.CreateNotificationChannel(channel);
                }
            }
        }

        /// <summary>
        /// Shows a new message notification when the app is not visible.
        /// </summary>
        /// <param name="hasGatewayRequests">True if there are new messages requiring Gateway parameters.</param>
        public void ShowNewMessageNotification(bool hasGatewayRequests)
        {
            try
            {
                // A visible app gets no notification, and nothing is logged in that case.
                if (_appSettings.IsAppVisible)
                {
                    return;
                }

                var title = hasGatewayRequests ? _localizer.Localize("Your email requires approval to be sent") : _localizer.Localize("New emails");
                var message = hasGatewayRequests
                    ? _localizer.Localize("Obrabex Gateway has paused the sending of your email")
                    : _localizer.Localize("You have received new emails in your mailbox");
                var primaryText = _hasApi26 ? message : string.Empty;
                var secondaryText = _hasApi26 ? string.Empty : message;
                // Below API 26 primaryText always starts empty, so this block moves the message
                // into the content text and clears the subtext. On every API level the message
                // ends up as the content text.
                if(!_hasApi26 && string.IsNullOrEmpty(primaryText))
                {
                    primaryText = secondaryText;
                    secondaryText = string.Empty;
                }
                var context = Platform.CurrentActivity?.BaseContext ?? Platform.AppContext;
                var notificationIntent = new Android.Content.Intent(context, typeof(MainActivity));

                notificationIntent.SetAction("ViewMessage");
                // Request code 0 with OneShot means the intent fires at most once, and both the
                // tap and the Open action share it.
                var pendingIntent = Android.App.PendingIntent.GetActivity(context, 0, notificationIntent, Android.App.PendingIntentFlags.OneShot);

                var builder = new NotificationCompat.Builder(context, ChannelId)
                    .SetSmallIcon(Resource.Drawable.ic_stat_name)
                    .SetContentTitle(title)
                    .SetAutoCancel(true)
                    .SetContentIntent(pendingIntent)
                    .AddAction(Resource.Drawable.icon, "Open", pendingIntent)
                    .SetCategory(NotificationCompat.CategoryMessage)
                    .SetVisibility((int)Android.App.NotificationVisibility.Public)
                    .SetPriority((int)Android.App.NotificationPriority.Default);

                if (!string.IsNullOrEmpty(primaryText))
                {
                    builder.SetContentText(primaryText);
                }

                if (!string.IsNullOrEmpty(secondaryText))
                {
                    builder.SetSubText(secondaryText);
                }

                var notification = builder.Build();
                // Adds the default sound, vibration and lights on top of the builder's settings.
                notification.Defaults |= Android.App.NotificationDefaults.All;

                var manager = NotificationManagerCompat.From(context);
                manager.Notify(NewMessageNotification, notification);
                _logger.LogInformation(CoreLoggingEventCodes.PushNotificationDisplayed, "Successfully displayed notification to user.");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers never see an exception from here.
                _logger.LogWarning(CoreLoggingEventCodes.PushNotificationDisplayFailed, ex, "Failed displayed notification to user.");
            }
        }
    }
}
