/*
 * Builds the account-type selection page from its compiled XAML and blanks the back button title;
 * tile taps and the spinner work only through bindings to commands and IsLoading.
 */
using Obrabex.Mobile.Mail.Common;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    /// <summary>
    /// Configure mailbox page behind code.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigureMailboxPage : ContentPage
    {
        /// <summary>
        /// Constructor for ConfigureMailboxPage
        /// </summary>
        public ConfigureMailboxPage()
        {
            InitializeComponent();

            // An empty title makes the back button on pages pushed from here show no text.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }
    }
}
