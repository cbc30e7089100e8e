/*
 * Popup page whose layout, text and button commands all come from its compiled XAML.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnableBioPopup : PopupPage
    {
        public EnableBioPopup()
        {
            // No BindingContext is set here, so the button commands bind only once one is
            // assigned.
            InitializeComponent();
        }
    }
}
