/*
 * Backs the durable requests page, whose list and buttons are declared and bound in its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DurableRequestsPage : ContentPage
    {
        public DurableRequestsPage()
        {
            // Builds the XAML-declared controls; must run before any of them are touched.
            InitializeComponent();
        }
    }
}
