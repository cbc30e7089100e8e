/*
 * Web view renderer that sizes its Forms element to the height of the loaded page. After every
 * element property change it installs a client. When a page finishes, that client waits briefly
 * for content and then copies the content height into HeightRequest.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Webkit;
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(AutoResizeWebview), typeof(Obrabex.Mobile.Droid.Renderers.AutoResizeWebviewRenderer))]
namespace Obrabex.Mobile.Droid.Renderers
{
    public class AutoResizeWebviewRenderer : TransparentWebViewRenderer
    {
        public AutoResizeWebviewRenderer(Context context) : base(context)
        {
        }

        /// <inheritdoc />
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // A new client replaces the old one on each property change. If the element is not an
            // AutoResizeWebview, the cast gives null and no resizing happens.
            Control.SetWebViewClient(new ExtendedWebViewClient(Element as AutoResizeWebview));
        }

        private class ExtendedWebViewClient : WebViewClient
        {
            private AutoResizeWebview xwebView;

            public ExtendedWebViewClient(AutoResizeWebview webView)
            {
                xwebView = webView;
            }

#pragma warning disable CS1998, CS4014 // disabled as we WANT to fire and forget this and wait at most a second for the content to be loaded prior to sizing the webview
            public override async void OnPageFinished(Android.Webkit.WebView view, string url)
            {
                if (xwebView != null)
                {
                    // Polls every 100 ms for at most 10 tries, about one second; if the height is
                    // still 0 by then, HeightRequest becomes 0.
                    var maxAttempts = 10;
                    while (view.ContentHeight == 0 && maxAttempts > 0)
                    {
                        await Task.Delay(100);
                        maxAttempts--;
                    }

                    xwebView.HeightRequest = view.ContentHeight;
                }

                base.OnPageFinished(view, url);
            }
#pragma warning restore CS1998, CS4014
        }
    }
}
