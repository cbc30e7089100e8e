/*
 * Renderer for the zoomable message view. It hooks the native web view's touch events to decide,
 * move by move, whether the parent may take over a gesture, so panning zoomed mail does not drag
 * the flyout drawer. A nested client prepares each page and injects image-sizing CSS. When loading
 * ends it measures the page height and reads the plain text. It tracks whether the user has zoomed
 * past the first settled scale and hands every link to the Forms element.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Webkit;
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Exception = System.Exception;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(ExtendedWebView), typeof(Obrabex.Mobile.Droid.Renderers.ExtendedWebViewRenderer))]
namespace Obrabex.Mobile.Droid.Renderers
{
    public class ExtendedWebViewRenderer : WebViewRenderer
    {
        /// <summary>
        /// The element attached to this renderer instance; the nested client reads this field too.
        /// </summary>
        private ExtendedWebView _xwebView;

        private Android.Webkit.WebView _webView;

        /// <summary>
        /// Written by the client's OnScaleChanged and read on every touch to choose how gestures
        /// are shared.
        /// </summary>
        public bool IsZoomed;

        private VelocityTracker _velocityTracker;

        /// <summary>
        /// True from a two-finger spread wider than 10 px until the next Up; while it is set, Move
        /// events skip the velocity checks.
        /// </summary>
        private bool _isZooming;

        public ExtendedWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null)
            {
                // _webView still holds the control from the previous attach, so the old handler is
                // removed from it.
                _webView.Touch -= WebViewOnTouchEvent;
            }

            if (e.NewElement != null)
            {
                _xwebView = e.NewElement as ExtendedWebView;
                _webView = Control;
                _webView.Touch += WebViewOnTouchEvent;
                _webView.SetWebViewClient(new ExtendedWebViewClient(this));
            }
        }

        /// <summary>
        /// Decides on each event whether the parent may intercept the touch stream, then always
        /// passes the event on to the web view.
        /// </summary>
        private void WebViewOnTouchEvent(object sender, View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    // reset velocity tracker if we are zoomed because the webview is responsible for panning the zoomed content
                    if (IsZoomed)
                    {
                        _velocityTracker?.Clear();
                        // The tracker is created on the first Down while zoomed and is then
                        // reused, cleared at the start of every new gesture.
                        _velocityTracker = _velocityTracker ?? VelocityTracker.Obtain();
                        _velocityTracker?.AddMovement(e.Event);
                    }
                    break;
                case MotionEventActions.Move:
                    if (IsZoomed && !_isZooming)
                    {
                        var pointerId = e.Event.GetPointerId(e.Event.ActionIndex);
                        _velocityTracker?.AddMovement(e.Event);
                        // Units of 1000 give velocities in pixels per second.
                        _velocityTracker?.ComputeCurrentVelocity(1000);
                        var yVelocity = _velocityTracker?.GetYVelocity(pointerId);
                        var xVelocity = _velocityTracker?.GetXVelocity(pointerId);

                        // Example: yVelocity 200 with ScrollY 50 takes the first case and keeps
                        // the gesture in the web view. yVelocity -300 with xVelocity 100 takes the
                        // second case and lets the parent intercept. xVelocity 120 with yVelocity
                        // -40 falls to the default.
                        switch (yVelocity)
                        {
                            // if the zoomed content is swiping down and the view can scroll down any further then the view is responsible for panning
                            case > 0 when _webView.ScrollY > 0:
                                Parent?.RequestDisallowInterceptTouchEvent(true);
                                break;
                            // if the zoomed content is swiping up/down from a larger y velocity, then the xwebview is responsible for panning vertically
                            case var _ when Math.Abs(yVelocity.Value) > Math.Abs(xVelocity.Value):
                                Parent?.RequestDisallowInterceptTouchEvent(false);
                                break;
                            default:
                            {
                                // disable panning the flyout page once the horizontal velocity exceeds 3
                                if (xVelocity != null && Math.Abs(xVelocity.Value) > 3)
                                {
                                    // Example: a horizontal velocity of 2 px/s counts as still and
                                    // lets the parent intercept; 5 px/s blocks it.
                                    Parent?.RequestDisallowInterceptTouchEvent(true);
                                }
                                // small xwebview pan distance, allow panning
                                else
                                {
                                    Parent?.RequestDisallowInterceptTouchEvent(false);
                                }
                                break;
                            }
                        }
                    }
                    break;
                case MotionEventActions.Pointer2Down:
                    // if there are two fingers down then this is a zoom event, allow webview panning
                    var dist = Spacing(e.Event);
                    // Example: fingers at (0,0) and (6,8) are exactly 10 apart and do not count as
                    // a zoom.
                    if (dist > 10f)
                    {
                        _isZooming = true;
                        Parent?.RequestDisallowInterceptTouchEvent(true);
                    }
                    break;
                case MotionEventActions.Up:
                    // Up ends the whole gesture, so zoom mode clears and the parent may intercept
                    // again.
                    _isZooming = false;
                    Parent?.RequestDisallowInterceptTouchEvent(false);
                    break;
            }

            // Runs for every action, including ones not handled above, so the web view keeps
            // scrolling and zooming.
            _webView.OnTouchEvent(e.Event);
        }

        /// <summary>
        /// Straight-line distance between the first two pointers; at least two pointers must be
        /// down.
        /// </summary>
        private double Spacing(MotionEvent e)
        {
            var x = e.GetX(0) - e.GetX(1);
            var y = e.GetY(0) - e.GetY(1);
            return Math.Sqrt(x * x + y * y);
        }

        private class ExtendedWebViewClient : WebViewClient
        {
            private readonly ExtendedWebViewRenderer _renderer;

            private ExtendedWebView _xwebView => _renderer._xwebView;

            /// <summary>
            /// The initial scaling factor of the webview. Any new scaling values which are above this initial scale are considered zooms.
            /// </summary>
            private float _initialScale;

            /// <summary>
            /// Set once the first page finishes loading; until then, scale changes are ignored for
            /// zoom tracking.
            /// </summary>
            private bool _pageLoaded;

            // this JS snippet will put a stylesheet into the <head></head> of all pages loaded in this view. It will provide the constraints
            // for images included with the email, resizing them to fit into the web view. The benefit of this over providing the images width
            // from the sender is that the user can zoom the image and see it in its full glory, whereas loading provided width images makes
            // the zoom experience the same as a zoom in a browser, i.e. pixelated.
            private const string ImageSizing = "var style = document.createElement('style'); style.innerHTML = 'img { max-height: 100vh; max-width: 100%; height: auto; object-fit: contain; }'; document.head.appendChild(style);";

            public ExtendedWebViewClient(ExtendedWebViewRenderer renderer)
            {
                _renderer = renderer;
            }

            /// <inheritdoc />
            public override void OnScaleChanged(Android.Webkit.WebView view, float oldScale, float newScale)
            {
                // The first scale change after loading becomes the baseline. Example: with a
                // baseline of 0.9, a scale of 1.4 sets IsZoomed true, and a return to 0.9 sets it
                // false.
                if (_pageLoaded && _initialScale == 0.0f)
                {
                    _initialScale = newScale;
                }

                if (_initialScale > 0.0f)
                {
                    _renderer.IsZoomed = newScale > _initialScale;
                }

                base.OnScaleChanged(view, oldScale, newScale);
            }

            /// <inheritdoc />
            public override void OnPageStarted(Android.Webkit.WebView view, string url, Bitmap favicon)
            {
                // Runs before each page loads. The wide viewport and overview mode fit the mail
                // width, the image CSS is added once the page finishes, and the start scale
                // is 30 percent.
                if (view?.Settings != null)
                {
                    view.Settings.AllowFileAccess = true;
                    view.Settings.LoadWithOverviewMode = true;
                    view.Settings.UseWideViewPort = true;
                    view.Settings.SetSupportMultipleWindows(false);
                    view.SetInitialScale(30);
                }
                
                base.OnPageStarted(view, url, favicon);
            }

            /// <inheritdoc />
#pragma warning disable CS1998, CS4014 // disabled as we WANT to fire and forget this and wait at most a second for the content to be loaded prior to sizing the webview
            public override async void OnPageFinished(Android.Webkit.WebView view, string url)
#pragma warning restore CS1998, CS4014
            {
                try
                {
                    view?.EvaluateJavascript(ImageSizing, null);
                    if (_xwebView != null)
                    {
                        await Task.Delay(100);
                        // After a 100 ms pause, asks the page for its full scroll height.
                        var result = await _xwebView.EvaluateJavaScriptAsync("(function(){return document.body.scrollHeight;})()");

#pragma warning disable CS4014
                        var jsResult = new JavaScriptResult
                        {
                            Callback = plaintext =>
                            {
                                _xwebView.PlaintextBody = plaintext;
                            }
                        };
                        // Requests the document's innerText through jsResult, whose Callback
                        // stores the string in PlaintextBody.
                        view.EvaluateJavascript("document.documentElement.innerText", jsResult);
#pragma warning restore CS4014
                        // If the result is not a number the conversion throws, the catch below
                        // writes the message, and _pageLoaded stays false.
                        _xwebView.HeightRequest = Convert.ToDouble(result);
                    }

                    _pageLoaded = true;
                    base.OnPageFinished(view, url);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
            
            /// <inheritdoc />
            public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, IWebResourceRequest request)
            {
                // Every link is raised as a Navigating event on the Forms element; returning true
                // stops the web view from loading it itself.
                var url = request.Url.ToString();
                var navArgs = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
                _renderer.ElementController.SendNavigating(navArgs);
                return true;
            }
        }

        class JavaScriptResult : Java.Lang.Object, IValueCallback
        {
            public Action<string> Callback;

            public void OnReceiveValue(Java.Lang.Object value) => Callback?.Invoke(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(value.ToString()));
        }
    }

    static class JavaObjectExtensions
    {
        /// <summary>
        /// A zero Handle means the Java peer behind the wrapper is gone; the flyout renderer uses
        /// this to skip such events.
        /// </summary>
        public static bool IsDisposed(this Java.Lang.Object obj)
        {
            return obj.Handle == IntPtr.Zero;
        }
    }
}
