/*
 * Keeps the navigation bar in step with the app's requested theme. The constructor sets the
 * starting bar colour and subscribes to theme changes, and each change runs the same colour
 * choice. The text colour is read from the app's resources each time the page appears.
 */
using System;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    /// <summary>
    /// Custom navigation page. Necessary for handling dark/light theme correctly.
    /// Applies the navigation bar colours in code based on the requested App theme.
    /// </summary>
    public class ObrabexNavigationPage : Xamarin.Forms.NavigationPage
    {
        public ObrabexNavigationPage(Page root): base(root)
        {
            Application.Current.RequestedThemeChanged += new EventHandler<AppThemeChangedEventArgs>(ToggleTheme);
            UpdateBackgroundColor(Application.Current.RequestedTheme);
        }

        protected override void OnAppearing()
        {
            // A value that is not a Color leaves BarTextColor unchanged.
            if (Application.Current.Resources["NavigationBarTextColor"] is Color color)
            {
                BarTextColor = color;
            }
        }

        private void ToggleTheme(object sender, AppThemeChangedEventArgs args)
        {
            UpdateBackgroundColor(args.RequestedTheme);
        }

        private void UpdateBackgroundColor(OSAppTheme requestedTheme)
        {
            // Only Light gets (19, 27, 47); Dark and Unspecified both get (0, 21, 96).
            BarBackgroundColor = requestedTheme == OSAppTheme.Light ? Color.FromRgb(19, 27, 47) : Color.FromRgb(0, 21, 96);
        }
    }
}
