/*
 * Settings page that Prism navigation can initialize; its layout is parsed from markup at runtime.
 */
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class SettingsPage : ContentPage, IInitialize
    {
        private void __InitComponentRuntime()
        {
            // The page type selects which markup resource gets applied to this instance.
            this.LoadFromXaml(typeof(SettingsPage));
        }
    }
}
