// Stand-in for Android.Net.Uri (Mono.Android): an immutable URI reference ("file:///...", "content://...",
// "https://..."), parcelable so it travels in intent extras.
using Android.OS;

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object, IParcelable
    {
        readonly string _text;
        readonly System.Uri _parsed;

        Uri(string text)
        {
            _text = text;
            System.Uri.TryCreate(text, System.UriKind.Absolute, out _parsed);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);

        public string Scheme => _parsed?.Scheme;

        public string Host => _parsed?.Host;

        public string Path => _parsed == null ? _text : System.Uri.UnescapeDataString(_parsed.AbsolutePath);

        public string LastPathSegment => Path?.TrimEnd('/').Split('/')[^1];

        public override string ToString() => _text;
    }
}

namespace Android.Runtime
{
    /// <summary>Stand-in for the generated-resource hook: resource ids here are the constants compiled in.</summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
