/*
 * Code-behind for a popup page whose content is built from compiled XAML markup.
 */
using Rg.Plugins.Popup.Pages;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IntuneSignInReminderPopup : PopupPage
    {
        public IntuneSignInReminderPopup()
        {
            // Builds the markup's visual tree; without this call the popup shows nothing.
            InitializeComponent();
        }
    }
}
