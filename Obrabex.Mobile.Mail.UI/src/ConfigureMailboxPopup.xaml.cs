/*
 * Code-behind for a popup whose sign-in link and confirm button both close it here while also
 * running their bound commands.
 */
namespace Obrabex.Mobile.Mail.UI
{
	using Rg.Plugins.Popup.Services;
	using System;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;

	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigureMailboxPopup
	{
        public ConfigureMailboxPopup()
		{
            InitializeComponent();
        }

        private void ClosePopup(object sender, EventArgs e)
        {
            // The task is not awaited, so the handler returns before the popup finishes closing.
            PopupNavigation.Instance.PopAsync();
        }
    }
}
