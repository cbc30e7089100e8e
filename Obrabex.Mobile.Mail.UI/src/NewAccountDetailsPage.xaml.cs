/*
 * Code-behind for a Xamarin.Forms page that, once its XAML loads, blanks the back button title and
 * makes both name entries capitalize each word.
 */
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{  
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewAccountDetailsPage : ContentPage
    {
        public NewAccountDetailsPage()
        {
            // This must run first, because it assigns the FirstName and LastName fields used
            // below.
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, string.Empty);
            FirstName.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeWord);
            LastName.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeWord);
        }
    }
}
