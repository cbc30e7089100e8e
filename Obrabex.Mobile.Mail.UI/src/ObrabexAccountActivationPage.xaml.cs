/*
 * Builds the page from its compiled XAML, then adjusts the keyboard of the activation code field.
 */
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObrabexAccountActivationPage : ContentPage
    {
        public ObrabexAccountActivationPage()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates activationCodeEntry; the keyboard
            // asks for every typed character in capitals.
            activationCodeEntry.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
        }
    }
}
