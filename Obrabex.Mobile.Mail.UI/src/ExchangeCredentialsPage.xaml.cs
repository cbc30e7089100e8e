/*
 * Chains the credential fields so finishing one focuses the next, and finishing the password runs
 * the Login command with this page as parameter.
 */
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ExchangeCredentialsPage : ContentPage
	{
		public ExchangeCredentialsPage()
		{
			// Must run before the handlers below, which use elements built from the XAML.
			InitializeComponent();
			Server.Completed += (s, e) => Username.Focus();
			Username.Completed += (s, e) => Password.Focus();
			Password.Completed += (s, e) => Login.Command.Execute(this);
		}
	}
}
