/*
 * Shrinks the page's web view whenever the validation entry becomes visible, by watching the
 * entry's property changes.
 */
using System.ComponentModel;
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PolicyNotesPage : ContentPage
    {
        public PolicyNotesPage()
        {
            InitializeComponent();
            // Subscribing has to follow InitializeComponent, which creates ValidationEntry from
            // the XAML.
            ValidationEntry.PropertyChanged += ValidationEntryOnPropertyChanged;
        }

        private void ValidationEntryOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ValidationEntry.IsVisible) && ValidationEntry.IsVisible)
            {
                // For example, a HeightRequest of 500 and an entry Height of 40 leave 460.
                WebView.HeightRequest -= ValidationEntry.Height;
            }
        }
    }
}
