/*
 * Welcome page that builds its XAML content and then hides the navigation bar's back button.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class WelcomePage : ContentPage
    {        
        public WelcomePage()
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, false);
        }
    }
}
