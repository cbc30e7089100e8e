// Stand-in for Xamarin.Essentials DeviceInfo, DevicePlatform, DeviceIdiom, DeviceType, DeviceDisplay and
// DisplayInfo (the Android build of Xamarin.Essentials): the stand-in host is an Android 13 phone, portrait,
// 1080 x 2160 pixels at density 3 (as Xamarin.Forms' headless Device.Info).
using System;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Every member returns a fixed value except Name, which is the host machine's name; Essentials
    /// reads each one from the device. Here Platform is always Android, Idiom is always Phone and
    /// DeviceType is always Virtual.
    /// </summary>
    public static class DeviceInfo
    {
        public static string Model => "Android host stand-in";

        public static string Manufacturer => "stand-in";

        public static string Name => Environment.MachineName;

        public static string VersionString => "13";

        public static Version Version => new Version(13, 0);

        public static DevicePlatform Platform => DevicePlatform.Android;

        public static DeviceIdiom Idiom => DeviceIdiom.Phone;

        public static DeviceType DeviceType => DeviceType.Virtual;
    }

    public enum DeviceType
    {
        Unknown = 0,
        Physical = 1,
        Virtual = 2,
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string _name;

        DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public static DevicePlatform macOS { get; } = new DevicePlatform("macOS");

        public static DevicePlatform tvOS { get; } = new DevicePlatform("tvOS");

        public static DevicePlatform Tizen { get; } = new DevicePlatform("Tizen");

        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");

        public static DevicePlatform watchOS { get; } = new DevicePlatform("watchOS");

        public static DevicePlatform Unknown { get; } = new DevicePlatform("Unknown");

        public static DevicePlatform Create(string devicePlatform) => new DevicePlatform(devicePlatform);

        public bool Equals(DevicePlatform other) => string.Equals(_name, other._name, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);

        public override int GetHashCode() => _name?.GetHashCode() ?? 0;

        public override string ToString() => _name ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public readonly struct DeviceIdiom : IEquatable<DeviceIdiom>
    {
        readonly string _name;

        DeviceIdiom(string name)
        {
            _name = name;
        }

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");

        public static DeviceIdiom Desktop { get; } = new DeviceIdiom("Desktop");

        public static DeviceIdiom TV { get; } = new DeviceIdiom("TV");

        public static DeviceIdiom Watch { get; } = new DeviceIdiom("Watch");

        public static DeviceIdiom Unknown { get; } = new DeviceIdiom("Unknown");

        public static DeviceIdiom Create(string deviceIdiom) => new DeviceIdiom(deviceIdiom);

        public bool Equals(DeviceIdiom other) => string.Equals(_name, other._name, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is DeviceIdiom other && Equals(other);

        public override int GetHashCode() => _name?.GetHashCode() ?? 0;

        public override string ToString() => _name ?? string.Empty;

        public static bool operator ==(DeviceIdiom left, DeviceIdiom right) => left.Equals(right);

        public static bool operator !=(DeviceIdiom left, DeviceIdiom right) => !left.Equals(right);
    }

    /// <summary>
    /// Each read returns a new DisplayInfo with the same fixed numbers. This stub has no
    /// MainDisplayInfoChanged event and no KeepScreenOn property, both of which the Essentials
    /// DeviceDisplay provides.
    /// </summary>
    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2160, 3, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    }

    public enum DisplayOrientation
    {
        Unknown = 0,
        Portrait = 1,
        Landscape = 2,
    }

    public enum DisplayRotation
    {
        Unknown = 0,
        Rotation0 = 1,
        Rotation90 = 2,
        Rotation180 = 3,
        Rotation270 = 4,
    }

    public readonly struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation, DisplayRotation rotation)
            : this(width, height, density, orientation, rotation, 0)
        {
        }

        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation, DisplayRotation rotation, float rate)
        {
            Width = width;
            Height = height;
            Density = density;
            Orientation = orientation;
            Rotation = rotation;
            RefreshRate = rate;
        }

        public double Width { get; }

        public double Height { get; }

        public double Density { get; }

        public DisplayOrientation Orientation { get; }

        public DisplayRotation Rotation { get; }

        public float RefreshRate { get; }

        public bool Equals(DisplayInfo other) => (Width, Height, Density, Orientation, Rotation, RefreshRate).Equals((other.Width, other.Height, other.Density, other.Orientation, other.Rotation, other.RefreshRate));

        public override bool Equals(object obj) => obj is DisplayInfo other && Equals(other);

        public override int GetHashCode() => (Width, Height, Density, Orientation, Rotation, RefreshRate).GetHashCode();

        public override string ToString() => $"{nameof(Width)}: {Width}, {nameof(Height)}: {Height}, {nameof(Density)}: {Density}, {nameof(Orientation)}: {Orientation}, {nameof(Rotation)}: {Rotation}";

        public static bool operator ==(DisplayInfo left, DisplayInfo right) => left.Equals(right);

        public static bool operator !=(DisplayInfo left, DisplayInfo right) => !left.Equals(right);
    }
}
