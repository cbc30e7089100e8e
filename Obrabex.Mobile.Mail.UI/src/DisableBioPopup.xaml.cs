/*
 * Code-behind for a popup page whose layout and command bindings come entirely from its compiled
 * XAML.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DisableBioPopup : PopupPage
    {
        public DisableBioPopup()
        {
            // Builds the XAML controls; the buttons' commands resolve against whatever
            // BindingContext the page receives.
            InitializeComponent();
        }
    }
}
