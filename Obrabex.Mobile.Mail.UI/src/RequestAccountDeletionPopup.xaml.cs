/*
 * Code-behind for a popup page whose whole layout, two-view toggle and button commands are defined
 * in its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RequestAccountDeletionPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        public RequestAccountDeletionPopup()
        {
            // Builds the XAML tree; a binding context must supply ShowDeletion and the commands.
            InitializeComponent();
        }
    }
}
