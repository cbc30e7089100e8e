/*
 * Loads the compiled XAML layout; RequestSent bindings switch the request view to the confirmation
 * view.
 */
using Obrabex.Mobile.Mail.UI.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AccessDeniedPage : ContentPage
	{
		public AccessDeniedPage()
		{
			InitializeComponent();
		}
	}
}
