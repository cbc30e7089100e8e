namespace Obrabex.Mobile.Mail.UI.Controls
{
    /// <summary>
    /// Represents a WebView that automatically expands their height to match their content
    /// </summary>
    public class AutoResizeWebview : TransparentWebView
    {
        /// <summary>
        /// Creates a new instance of the <see cref="AutoResizeWebview"/> class
        /// </summary>
        public AutoResizeWebview() : base()
        {
        }
    }
}
