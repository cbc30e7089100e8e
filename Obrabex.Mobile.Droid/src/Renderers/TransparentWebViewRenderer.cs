/*
 * Web view renderer whose native web view has a transparent background, so the page shows the
 * colour of the layout behind it.
 */
using Android.Content;
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(TransparentWebView), typeof(Obrabex.Mobile.Droid.Renderers.TransparentWebViewRenderer))]
namespace Obrabex.Mobile.Droid.Renderers
{
    public class TransparentWebViewRenderer : WebViewRenderer
    {
        public TransparentWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            Control?.SetBackgroundColor(Android.Graphics.Color.Transparent);
        }
    }
}
