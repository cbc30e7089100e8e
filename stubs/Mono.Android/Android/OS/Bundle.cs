// Stand-in for Android.OS (Mono.Android): Bundle, Build.VERSION, IBinder and IParcelable.
using System.Collections.Generic;

namespace Android.OS
{
    /// <summary>
    /// This stub keeps values in a managed dictionary and offers only string accessors, unlike
    /// Android's Bundle, which also stores ints, booleans, parcelables and other types.
    /// </summary>
    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public string GetString(string key) => _values.TryGetValue(key, out var value) ? value as string : null;

        public void PutString(string key, string value) => _values[key] = value;

        public ICollection<string> KeySet() => _values.Keys;
    }

    public enum BuildVersionCodes
    {
        M = 23,
        N = 24,
        O = 26,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        Tiramisu = 33,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The stand-in device runs Android 13.</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public interface IBinder
    {
    }

    public interface IParcelable
    {
    }

    internal sealed class Binder : Java.Lang.Object, IBinder
    {
    }
}
