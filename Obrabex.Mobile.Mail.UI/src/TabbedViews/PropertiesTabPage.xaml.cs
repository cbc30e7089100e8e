/*
 * Properties tab whose content comes entirely from its XAML markup.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.TabbedViews
{
    public partial class PropertiesTabPage : ContentPage
    {
        public PropertiesTabPage()
        {
            InitializeComponent();
        }
    }
}
