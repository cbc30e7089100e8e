/*
 * Code-behind for a popup whose layout and bindings all come from its XAML.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    /// <summary>
    /// IntuneDenyExternalOpenPopup
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IntuneDenyExternalOpenPopup : PopupPage
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public IntuneDenyExternalOpenPopup()
        {
            // Loads the compiled XAML; its button binds to SignInCommand on the BindingContext.
            InitializeComponent();
        }
    }
}
