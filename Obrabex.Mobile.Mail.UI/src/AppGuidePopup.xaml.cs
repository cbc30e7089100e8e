/*
 * The app guide: the onboarding tour, or one help topic, one page at a time.
 */
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppGuidePopup : ObrabexPopupPage
    {
        public AppGuidePopup()
        {
            InitializeComponent();
        }
    }
}
