/*
 * Loads the compiled XAML layout; its bindings rely on a BindingContext this class never sets.
 */
namespace Obrabex.Mobile.Mail.UI
{
	[Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class DeveloperToolsPage : Xamarin.Forms.ContentPage
	{
		public DeveloperToolsPage()
		{
			// Builds the XAML controls, including MainContent, which the log taps bind through.
			InitializeComponent();
		}
	}
}
