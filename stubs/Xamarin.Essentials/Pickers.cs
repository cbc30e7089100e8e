// Stand-in for Xamarin.Essentials FilePicker, MediaPicker and FileResult (the Android build of
// Xamarin.Essentials). Picking is done by another app: the system's document picker is a dialog on the
// stand-in screen that takes a file's path; the stand-in device has no gallery, so no photo is picked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Widget;

namespace Xamarin.Essentials
{
    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public string FileName => Path.GetFileName(FullPath);

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class FilePicker
    {
        public static Task<IEnumerable<FileResult>> PickMultipleAsync()
        {
            var picked = new TaskCompletionSource<IEnumerable<FileResult>>();
            var path = new EditText(Platform.AppContext) { Hint = "path of a file on this machine" };
            var dialog = new AlertDialog.Builder(Platform.AppContext).SetTitle("Open from Files")
                .SetPositiveButton("Open", (s, e) => picked.TrySetResult(File.Exists(path.Text) ? new[] { new FileResult(Path.GetFullPath(path.Text)) } : null))
                .SetNegativeButton("Cancel", (s, e) => picked.TrySetResult(null))
                .Create();
            dialog.SetView(path);
            dialog.CancelEvent += (s, e) => picked.TrySetResult(null);
            dialog.Show();
            return picked.Task;
        }
    }

    public static class MediaPicker
    {
        public static Task<FileResult> PickPhotoAsync()
        {
            Console.WriteLine("[os] no gallery app on the device: no photo picked");
            return Task.FromResult<FileResult>(null);
        }
    }
}
