/*
 * Builds the legal hub page from its compiled XAML, whose four tiles bind to commands on the
 * binding context, then blanks its back button title.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Settings.Legal
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LegalHubPage : ContentPage
    {
        public LegalHubPage()
        {
            InitializeComponent();
            // Pages pushed on top of this one then show a back button without this page's title.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }
    }
}
