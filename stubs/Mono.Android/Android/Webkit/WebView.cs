// Stand-in for Android.Webkit (Mono.Android): WebView, WebSettings, WebViewClient, IWebResourceRequest,
// IValueCallback and CookieManager. The stand-in device has no browser engine: no page is ever loaded.
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Webkit
{
    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool AllowFileAccess { get; set; }

        public bool JavaScriptEnabled { get; set; }

        public bool LoadWithOverviewMode { get; set; }

        public bool UseWideViewPort { get; set; }

        public bool SupportMultipleWindows { get; private set; }

        public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnScaleChanged(WebView view, float oldScale, float newScale)
        {
        }

        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
    }

    public class WebView : View
    {
        public WebView(Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();

        public WebViewClient WebViewClient { get; private set; }

        public int ContentHeight => 0;

        public int InitialScale { get; private set; }

        public void SetWebViewClient(WebViewClient client) => WebViewClient = client;

        public void SetInitialScale(int scaleInPercent) => InitialScale = scaleInPercent;

        /// <summary>No page is loaded, so there is no script to run and no result to hand back.</summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
        }
    }

    public sealed class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();

        /// <summary>No web view ever loaded a page, so there are no cookies to remove.</summary>
        public void RemoveAllCookie()
        {
        }
    }
}
