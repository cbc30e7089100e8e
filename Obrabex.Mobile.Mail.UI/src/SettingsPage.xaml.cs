/*
 * Shows the settings screen and, when Prism calls Initialize, resolves and initializes a
 * SettingsViewModel, gives it this page's navigation service, then binds to it.
 */
using Prism.Ioc;
using Prism.Navigation;
using Prism.Navigation.Xaml;
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsPage : ContentPage, IInitialize
	{
		public SettingsPage()
		{
			InitializeComponent();
			NavigationPage.SetHasBackButton(this, true);
			NavigationPage.SetBackButtonTitle(this, string.Empty);
		}

		public void Initialize(INavigationParameters parameters)
		{
			var viewModel = ContainerLocator.Container.Resolve<SettingsViewModel>();
			viewModel.Initialize();

			var navigationService = Prism.Navigation.Xaml.Navigation.GetNavigationService(this);
			viewModel.NavigationService = navigationService;
			// Assigned last, so bindings attach to a view model that is already initialized and
			// already holds its navigation service.
			BindingContext = viewModel;
		}
	}
}
