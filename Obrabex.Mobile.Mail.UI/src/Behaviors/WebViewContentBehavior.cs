/*
 * Shows MessageBody (HTML) in the web view it is attached to, again on every change.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Behaviors
{
    public class WebViewContentBehavior : BehaviorBase<WebView>
    {
        /// <summary>
        /// A change made after attaching repaints at once; a value bound before attaching finds
        /// AssociatedObject null in ShowBody and waits for OnAttachedTo.
        /// </summary>
        public static readonly BindableProperty MessageBodyProperty = BindableProperty.Create(nameof(MessageBody), typeof(string), typeof(WebViewContentBehavior),
            propertyChanged: (bindable, oldValue, newValue) => ((WebViewContentBehavior)bindable).ShowBody());

        public string MessageBody
        {
            get => (string)GetValue(MessageBodyProperty);
            set => SetValue(MessageBodyProperty, value);
        }

        protected override void OnAttachedTo(WebView bindable)
        {
            base.OnAttachedTo(bindable);
            // Shows whatever MessageBody already holds, since no change callback could reach the
            // web view before it was attached.
            ShowBody();
        }

        private void ShowBody()
        {
            if (AssociatedObject != null)
            {
                // A null body shows an empty page; each call assigns a new source, so the view
                // reloads.
                AssociatedObject.Source = new HtmlWebViewSource { Html = MessageBody ?? string.Empty };
            }
        }
    }
}
