/*
 * Navigation page renderer that sets the toolbar title font after every layout pass.
 */
using Android.Content;
using Xamarin.Forms.Platform.Android.AppCompat;
using AndroidX.AppCompat.Widget;
using Android.Graphics;
using Android.Widget;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.NavigationPage), typeof(Obrabex.Mobile.Droid.Renderers.ObrabexNavigationPageRenderer))]
namespace Obrabex.Mobile.Droid.Renderers
{
    public class ObrabexNavigationPageRenderer : NavigationPageRenderer
    {
        public ObrabexNavigationPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Runs the base layout first, so the toolbar and its title views exist before the font
            // is applied.
            base.OnLayout(changed, l, t, r, b);

            var toolbar = FindViewById<Toolbar>(Resource.Id.action_bar);

            if (toolbar != null)
            {
                for (var i = 0; i < toolbar.ChildCount; i++)
                {
                    if (toolbar.GetChildAt(i) is AppCompatTextView view)
                    {
                        // The typeface is loaded from the app's assets anew for each text view on
                        // every layout pass.
                        var font = Typeface.CreateFromAsset(Context.ApplicationContext.Assets,
                            "ArchiaSemibold.ttf");
                        view.Typeface = font;
                    }
                }
            }
        }
    }
}
