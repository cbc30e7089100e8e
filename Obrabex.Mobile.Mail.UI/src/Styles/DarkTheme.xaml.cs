/*
 * Dark colour resource dictionary, compiled from XAML at build time, whose colours come from its
 * markup.
 */
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : Xamarin.Forms.ResourceDictionary
    {
        public DarkTheme()
        {
            InitializeComponent();
        }
    }
}
