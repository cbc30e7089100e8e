/*
 * Popup with the latest changelog, from which the full changelog page can be opened.
 */
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangelogPopup : ObrabexPopupPage
    {
        public ChangelogPopup()
        {
            InitializeComponent();
        }
    }
}
