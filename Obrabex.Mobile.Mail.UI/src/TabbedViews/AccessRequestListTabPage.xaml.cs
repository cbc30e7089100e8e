/*
 * Access request tab that re-runs its list's refresh command on system theme changes, only between
 * appearing and disappearing.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.TabbedViews
{
    public partial class AccessRequestListTabPage : ContentPage
    {
        public AccessRequestListTabPage()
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
            // The handler is removed so the hidden page stops reacting to theme changes.
            Application.Current.RequestedThemeChanged -= RefreshList;
        }

        private void RefreshList(object sender, AppThemeChangedEventArgs e)
        {
            // A null refresh command makes this a no-op.
            AccessList.RefreshCommand?.Execute(null);
        }
    }
}
