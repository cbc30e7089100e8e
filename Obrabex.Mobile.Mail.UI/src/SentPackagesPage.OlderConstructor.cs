using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SentPackagesPage : ContentPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SentPackagesPage"/> class.
        /// </summary>
        public SentPackagesPage()
        {
            InitializeComponent();
        }
    }
}
