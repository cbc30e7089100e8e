/*
 * Attachments and the device's other apps: picked files and photos are copied into the app's
 * upload storage and handed to the callback (null when the user picked nothing); an attachment is
 * opened by writing it to the preview folder and handing it to a viewer app, unless the message
 * forbids extracting its content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Xamarin.Essentials;
using Uri = Android.Net.Uri;

namespace Obrabex.Mobile.Droid.Services
{
    public class AndroidAttachmentHandler : IAttachmentHandler
    {
        private readonly IDeviceServices _deviceServices;

        public AndroidAttachmentHandler(IDeviceServices deviceServices)
        {
            _deviceServices = deviceServices;
        }

        public async Task OpenAttachment(IMailAttachment attachment, MessageRestrictions restrictions)
        {
            if (restrictions.HasFlag(MessageRestrictions.DoNotExtract))
            {
                _deviceServices.Messaging.ShowAlert("Attachment", "This attachment may not be opened in another app.", new AlertAction("Dismiss"));
                return;
            }

            var key = new StorageKey(StorageType.TempPreview, attachment.Filename);
            var content = await attachment.GetContentAsync();
            using (var stream = _deviceServices.Storage.Open(key, StorageOpenFlags.Write))
            {
                await stream.WriteAsync(content, 0, content.Length);
            }

            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Uri.FromFile(new Java.IO.File(_deviceServices.Storage.GetInfo(key).AbsolutePath)), "*/*");
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            Platform.CurrentActivity.StartActivity(intent);
        }

        /// <summary>
        /// The app has no viewer of its own on Android: attachments open in other apps.
        /// </summary>
        public Task<bool> CanPreview(IMailAttachment attachment)
        {
            return Task.FromResult(false);
        }

        public async void AttachPhotoFromLibrary(Action<IEnumerable<IMailAttachment>> callback)
        {
            var photo = await MediaPicker.PickPhotoAsync();
            callback(photo == null ? null : await CopyToUpload(new[] { photo }));
        }

        public async void AttachFileFromDevice(Action<IEnumerable<IMailAttachment>> callback)
        {
            var files = await FilePicker.PickMultipleAsync();
            callback(files == null ? null : await CopyToUpload(files));
        }

        /// <summary>
        /// The pickers are the system's own screens, which close themselves.
        /// </summary>
        public void DismissHandlers()
        {
        }

        private async Task<IEnumerable<IMailAttachment>> CopyToUpload(IEnumerable<FileResult> files)
        {
            var attachments = new List<IMailAttachment>();
            foreach (var file in files)
            {
                var key = new StorageKey(StorageType.Upload, Path.Combine(Guid.NewGuid().ToString("N"), file.FileName));
                using (var source = await file.OpenReadAsync())
                using (var target = _deviceServices.Storage.Open(key, StorageOpenFlags.Write))
                {
                    await source.CopyToAsync(target);
                }

                attachments.Add(new StorageAttachment(file.FileName, _deviceServices.Storage.GetInfo(key).Length, _deviceServices.Storage, key, false));
            }

            return attachments;
        }
    }
}
