/*
 * Hands work to other apps on the device: a message to the mail app (recipients, subject, text and
 * its attachments as files) and a log file to a viewer. Biometric checks come from the base class.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Services;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;
using Uri = Android.Net.Uri;

namespace Obrabex.Mobile.Droid.Services
{
    public class AndroidDeviceInteraction : BaseDeviceInteraction, IDeviceInteraction
    {
        /// <summary>
        /// The attachments are written here so that the mail app can read them as files.
        /// </summary>
        private readonly IDeviceStorage _storage;

        public AndroidDeviceInteraction(IDeviceStorage storage, IBioAuthentication bioAuthentication,
            IEsiAccountServices esiAccountServices, IDeviceInfo deviceInfo)
            : base(bioAuthentication, esiAccountServices)
        {
            _storage = storage;
        }

        /// <summary>
        /// Android devices come with a mail app.
        /// </summary>
        public bool CanComposeEmail => true;

        public async Task ComposeEmail(IMailMessage message)
        {
            var intent = new Intent(Intent.ActionSendMultiple);
            intent.SetType("message/rfc822");
            // A null To, Cc or Bcc list puts a null extra on the intent.
            intent.PutExtra(Intent.ExtraEmail, message.To?.Select(r => r.Address).ToArray());
            intent.PutExtra(Intent.ExtraCc, message.Cc?.Select(r => r.Address).ToArray());
            intent.PutExtra(Intent.ExtraBcc, message.Bcc?.Select(r => r.Address).ToArray());
            intent.PutExtra(Intent.ExtraSubject, message.Subject);
            // Only the plain text body is passed; the HTML body is not.
            intent.PutExtra(Intent.ExtraText, message.MessageBody?.PlainText);

            var files = new List<IParcelable>();
            foreach (var attachment in message.Attachments)
            {
                // Files go to the Upload storage under a folder named after the message id, or at
                // its top when the id is null. The same id and filename always give the same key,
                // so the file is rewritten on each compose.
                var key = new StorageKey(StorageType.Upload, Path.Combine(message.Id ?? string.Empty, attachment.Filename));
                var content = await attachment.GetContentAsync();
                using (var stream = _storage.Open(key, StorageOpenFlags.Write))
                {
                    await stream.WriteAsync(content, 0, content.Length);
                }

                // The mail app receives file URIs built from the storage's absolute paths.
                files.Add(Uri.FromFile(new Java.IO.File(_storage.GetInfo(key).AbsolutePath)));
            }

            // The list is attached even when the message has no attachments.
            intent.PutParcelableArrayListExtra(Intent.ExtraStream, files);
            // Lets the receiving app read the files behind the URIs.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            Platform.CurrentActivity.StartActivity(intent);
        }

        public Task ViewLogFile(string logFile)
        {
            var intent = new Intent(Intent.ActionView);
            // The log file is handed over as plain text; the method starts the activity right away
            // and returns a completed task.
            intent.SetDataAndType(Uri.FromFile(new Java.IO.File(logFile)), "text/plain");
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            Platform.CurrentActivity.StartActivity(intent);
            return Task.CompletedTask;
        }
    }
}
