/*
 * Content page that loads its compiled XAML layout and hides the navigation back button.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubscriptionCompletePage : ContentPage {
        public SubscriptionCompletePage()
        {
            InitializeComponent();
            // Takes effect only when the page is shown inside a NavigationPage.
            NavigationPage.SetHasBackButton(this, false);
        }
    }
}
