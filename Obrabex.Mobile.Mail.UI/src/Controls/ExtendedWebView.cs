using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class ExtendedWebView : WebView
    {
        /// <summary>
        /// Backing BindableProperty for PlaintextBody.
        /// </summary>
        public static readonly BindableProperty PlaintextBodyProperty = BindableProperty.Create(nameof(PlaintextBody),
                                                                  typeof(string),
                                                                  typeof(ExtendedWebView),
                                                                  default(string),
                                                                  BindingMode.OneWay);
        /// <summary>
        /// Plaintext body to support platforms where no
        /// HTML body is available.
        /// </summary>
        public string PlaintextBody
        {
            get
            {
                return (string)GetValue(PlaintextBodyProperty);
            }
            set
            {
                SetValue(PlaintextBodyProperty, value);
            }
        }

        /// <summary>
        /// Backing BindableProperty for HtmlBody.
        /// </summary>
        public static readonly BindableProperty HtmlBodyProperty = BindableProperty.Create(nameof(HtmlBody),
                                                                  typeof(string),
                                                                  typeof(ExtendedWebView),
                                                                  default(string),
                                                                  BindingMode.OneWay);
        /// <summary>
        /// HTML body to support platforms where 
        /// HTML body is supported in WebView.
        /// </summary>
        public string HtmlBody
        {
            get
            {
                return (string)GetValue(HtmlBodyProperty);
            }
            set
            {
                SetValue(HtmlBodyProperty, value);
            }
        }
    }
}
