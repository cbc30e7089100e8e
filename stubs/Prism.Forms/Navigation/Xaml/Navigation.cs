// Stand-in for Prism's Prism.Navigation.Xaml.Navigation (Prism.Forms): the navigation service of a page.
using Prism.Ioc;
using Xamarin.Forms;

namespace Prism.Navigation.Xaml
{
    public static class Navigation
    {
        public static readonly BindableProperty NavigationServiceProperty =
            BindableProperty.CreateAttached("NavigationService", typeof(INavigationService), typeof(Navigation), null);

        public static INavigationService GetNavigationService(Page page)
        {
            // A null page fails here at GetValue with a NullReferenceException, whereas Prism
            // checks first and throws ArgumentNullException.
            var navigationService = (INavigationService)page.GetValue(NavigationServiceProperty);
            if (navigationService == null)
            {
                navigationService = ContainerLocator.Container.Resolve<INavigationService>();
                if (navigationService is IPageAware pageAware)
                    pageAware.Page = page;
                SetNavigationService(page, navigationService);
            }
            return navigationService;
        }

        public static void SetNavigationService(Page page, INavigationService navigationService)
            => page.SetValue(NavigationServiceProperty, navigationService);
    }
}
