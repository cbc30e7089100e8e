/*
 * Builds the compiled XAML view for the access request screen and clears its back-button title.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccessRequestPage : ContentPage
    {
        public AccessRequestPage()
        {
            InitializeComponent();
            // The empty title applies to the back button shown on pages pushed on top of this one.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }
    }
}
