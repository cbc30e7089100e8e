// Stand-in for Xamarin.Essentials FilePicker, MediaPicker and FileResult (the Android build of
// Xamarin.Essentials). Picking is done by another app (the system's document picker, the gallery); the
// stand-in device has none, so the user comes back having picked nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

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
            Console.WriteLine("[os] no app on the device picks documents: nothing picked");
            return Task.FromResult<IEnumerable<FileResult>>(null);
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
