/*
 * Resource dictionary whose markup, compiled ahead of time, holds styles shared across screens.
 */
using Xamarin.Forms.Xaml;


namespace Obrabex.Mobile.Mail.UI.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Global : Xamarin.Forms.ResourceDictionary
    {
        public Global()
        {
            // Loads the entries from markup; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
