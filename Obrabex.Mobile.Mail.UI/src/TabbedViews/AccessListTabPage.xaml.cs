/*
 * Access list tab that re-runs the recipient list's refresh command whenever the system theme
 * changes while the page is visible. It subscribes on appearing and unsubscribes on disappearing,
 * and it can drop keyboard focus from the new-recipient entry.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.TabbedViews
{
    public partial class AccessListTabPage : ContentPage
    {
        public AccessListTabPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            Application.Current.RequestedThemeChanged += RefreshList;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            
            // Unsubscribing here stops the application-wide event from refreshing this page after
            // it is hidden.
            Application.Current.RequestedThemeChanged -= RefreshList;
        }

        private void RefreshList(object sender, AppThemeChangedEventArgs theme)
        {
            // If no refresh command is bound, a theme change does nothing.
            RecipientList.RefreshCommand?.Execute(null);
        }

        private void UnfocusNewRecipientEntry(object sender, System.EventArgs e)
        {
            if (NewRecipientEntry.IsFocused)
            {
                NewRecipientEntry.Unfocus();
            }
        }
    }
}
