// Stand-in for Xamarin.Essentials.Interfaces (the package of that name): the Essentials statics the app
// uses behind interfaces (IMainThread, IDeviceInfo, IBrowser), with implementations that call them.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials.Interfaces
{
    public interface IMainThread
    {
        bool IsMainThread { get; }

        void BeginInvokeOnMainThread(Action action);

        Task InvokeOnMainThreadAsync(Action action);

        Task<T> InvokeOnMainThreadAsync<T>(Func<T> func);

        Task InvokeOnMainThreadAsync(Func<Task> funcTask);

        Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask);

        Task<SynchronizationContext> GetMainThreadSynchronizationContextAsync();
    }

    public interface IDeviceInfo
    {
        string Model { get; }

        string Manufacturer { get; }

        string Name { get; }

        string VersionString { get; }

        Version Version { get; }

        DevicePlatform Platform { get; }

        DeviceIdiom Idiom { get; }

        DeviceType DeviceType { get; }
    }

    /// <summary>
    /// Only the two one-argument OpenAsync overloads exist here; the Essentials IBrowser also has
    /// overloads that take a launch mode or launch options.
    /// </summary>
    public interface IBrowser
    {
        Task OpenAsync(string uri);

        Task OpenAsync(Uri uri);
    }
}

namespace Xamarin.Essentials.Implementation
{
    using Xamarin.Essentials.Interfaces;

    public class MainThreadImplementation : IMainThread
    {
        public bool IsMainThread => MainThread.IsMainThread;

        public void BeginInvokeOnMainThread(Action action) => MainThread.BeginInvokeOnMainThread(action);

        public Task InvokeOnMainThreadAsync(Action action) => MainThread.InvokeOnMainThreadAsync(action);

        public Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => MainThread.InvokeOnMainThreadAsync(func);

        public Task InvokeOnMainThreadAsync(Func<Task> funcTask) => MainThread.InvokeOnMainThreadAsync(funcTask);

        public Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => MainThread.InvokeOnMainThreadAsync(funcTask);

        public Task<SynchronizationContext> GetMainThreadSynchronizationContextAsync() => MainThread.GetMainThreadSynchronizationContextAsync();
    }

    public class DeviceInfoImplementation : IDeviceInfo
    {
        public string Model => DeviceInfo.Model;

        public string Manufacturer => DeviceInfo.Manufacturer;

        public string Name => DeviceInfo.Name;

        public string VersionString => DeviceInfo.VersionString;

        public Version Version => DeviceInfo.Version;

        public DevicePlatform Platform => DeviceInfo.Platform;

        public DeviceIdiom Idiom => DeviceInfo.Idiom;

        public DeviceType DeviceType => DeviceInfo.DeviceType;
    }

    public class BrowserImplementation : IBrowser
    {
        public Task OpenAsync(string uri) => Browser.OpenAsync(uri);

        public Task OpenAsync(Uri uri) => Browser.OpenAsync(uri);
    }
}
