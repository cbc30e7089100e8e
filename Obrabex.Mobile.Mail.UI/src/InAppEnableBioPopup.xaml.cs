/*
 * Code-behind for a non-dismissable popup whose XAML shows a password step, then a
 * device-authentication step once HasValidCredentials is true.
 */
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InAppEnableBioPopup : ObrabexPopupPage
    {
        public InAppEnableBioPopup()
        {
            // Builds the compiled XAML tree; its bindings read Password, HasValidCredentials and
            // the commands from a BindingContext this class never sets.
            InitializeComponent();
        }
    }
}
