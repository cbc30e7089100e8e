/*
 * Creates the page only by loading its compiled XAML, which holds all layout and bindings.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuthenticatePage : ContentPage
    {
        public AuthenticatePage()
        {
            InitializeComponent();
        }
    }
}
