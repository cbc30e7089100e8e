/*
 * Routes the page's web view navigation to its binding context, which is captured as an
 * IEmailContentHandler whenever it changes; a navigation is cancelled when that handler reports it
 * handled the URL.
 */
using System.Diagnostics.CodeAnalysis;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmailContentPage : ContentPage
    {
        private IEmailContentHandler _handler;

        public EmailContentPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }

        private void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // With no handler bound, the expression falls back to false, so navigation proceeds
            // normally.
            e.Cancel = _handler?.HandleUrl(e.Url) ?? false;
        }

        [SuppressMessage("Usage", "CA2214:Do not call overridable methods in constructors",
            Justification = "We need to bind to our handler here, and OnBindingContextChanged is a good place to capture changes to our binding context")]
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // The as cast leaves _handler null for any other binding context, dropping any earlier
            // handler.
            _handler = BindingContext as IEmailContentHandler;
        }
    }
}
