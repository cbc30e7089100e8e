/*
 * Subclass of the stock Android entry renderer that only passes the context through and changes no
 * behavior.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Graphics;

[assembly: ExportRenderer(typeof(Entry), typeof(Obrabex.Mobile.Droid.Renderers.EntryRenderer))]
namespace Obrabex.Mobile.Droid.Renderers
{
    public class EntryRenderer : Xamarin.Forms.Platform.Android.EntryRenderer
    {
        public EntryRenderer(Context context) : base(context)
        {
        }
    }
}
