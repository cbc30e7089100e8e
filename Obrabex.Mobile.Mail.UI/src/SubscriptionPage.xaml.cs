/*
 * Sets up a compiled-XAML page whose constructor loads its markup, then clears its back-button
 * title.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubscriptionPage
    {
        public SubscriptionPage()
        {
            InitializeComponent();
            // An empty title leaves no text beside the back arrow on pages pushed on top of this
            // one.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }
    }
}
