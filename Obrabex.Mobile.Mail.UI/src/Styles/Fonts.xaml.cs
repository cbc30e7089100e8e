/*
 * Font resource dictionary compiled from its XAML at build time and merged into the default theme.
 */
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Fonts : Xamarin.Forms.ResourceDictionary
    {
        public Fonts()
        {
            InitializeComponent();
        }
    }
}
