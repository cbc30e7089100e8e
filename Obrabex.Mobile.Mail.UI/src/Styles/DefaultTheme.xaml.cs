/*
 * Default theme dictionary, compiled from XAML, whose markup merges the font and global style
 * dictionaries.
 */
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultTheme : Xamarin.Forms.ResourceDictionary
    {
        public DefaultTheme()
        {
            InitializeComponent();
        }
    }
}
