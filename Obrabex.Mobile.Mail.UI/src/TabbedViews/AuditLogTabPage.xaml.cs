/*
 * Audit log tab that re-runs its list's refresh command on system theme changes, only while the
 * page is visible.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.TabbedViews
{
    public partial class AuditLogTabPage : ContentPage
    {
        public AuditLogTabPage()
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
            // The handler is removed so theme changes no longer reach the hidden page.
            Application.Current.RequestedThemeChanged -= RefreshList;
        }

        private void RefreshList(object sender, AppThemeChangedEventArgs e)
        {
            // Does nothing when no refresh command is bound.
            AuditList.RefreshCommand?.Execute(null);
        }
    }
}
