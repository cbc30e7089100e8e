/*
 * Chains the entries' keyboard Completed events through the form and turns browser navigation
 * events into calls on the ILoginCallback binding context.
 */
using System;
using System.Web;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Obrabex.Mobile.Mail.ViewModels.Contracts;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObrabexIdentityPage : ContentPage
    {
        ILoginCallback _vm;
        
        //Constructor
        public ObrabexIdentityPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
            Server.Completed += (s, e) => Username.Focus();
            // With the password hidden, the Continue step runs instead, so the return key always
            // moves the flow forward.
            Username.Completed += (s, e) => {
                // if password is visible, focus password else send Continue command
                if (Password.IsVisible)
                    Password.Focus();
                else
                    Continue.Command.Execute(this);
            };
            Password.Completed += (s, e) => Login.Command.Execute(this);
            browser.Navigating += Browser_Navigating;
            browser.Navigated += (e, s) => _vm.Navigated();
        }
        
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Stays null when the context does not implement ILoginCallback.
            _vm = BindingContext as ILoginCallback;
        }
        // SSO Modal end of flow callback
        void Browser_Navigating(object sender, WebNavigatingEventArgs e)
        {
            var uri = new Uri(e.Url);
            // A URL with the app's own scheme marks the end of the sign-in flow: its token goes to
            // the view model and the WebView is kept from loading it.
            if (uri.Scheme == "obrabex")
            {
                // Get returns null when the query has no token parameter, and that null is passed
                // on as it is.
                var token = HttpUtility.ParseQueryString(uri.Query).Get("token");

                _vm.NavigationFinished(token);
                e.Cancel = true;
            }
        }

        void Browser_back_clicked(object sender, System.EventArgs e)
        {
            _vm.NavigationAborted();
        }
    }
}
