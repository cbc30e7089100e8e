// Stand-in for Xamarin.Forms.Platform.Android.PlatformEffect: an effect on an Android view (Control) and the
// view group holding it (Container). The headless platform makes no views, so no effect is attached by it.
namespace Xamarin.Forms.Platform.Android
{
    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, global::Android.Views.View>
    {
    }
}
