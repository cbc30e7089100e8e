/*
 * Builds the offline page from its compiled XAML and, only in the designer, gives it a sample view
 * model to bind against.
 */
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OfflineErrorPage : ContentPage
    {
        public OfflineErrorPage()
        {
            InitializeComponent();
            // At runtime the binding context is left unset here, so it must be supplied from
            // outside the page.
            if (DesignMode.IsDesignModeEnabled)
            {
                BindingContext = new OfflineErrorViewModel();
            }
        }
    }
}
