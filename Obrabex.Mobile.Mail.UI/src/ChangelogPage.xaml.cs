/*
 * Shows every changelog, newest first, as the binding context's HTML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangelogPage : ContentPage
    {
        public ChangelogPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }
    }
}
