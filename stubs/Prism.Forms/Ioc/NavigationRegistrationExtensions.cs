// Stand-in for Prism's RegisterForNavigation (Prism.Forms): a page, and the view model that becomes its
// BindingContext, under a navigation name (the page's class name by default).
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Ioc
{
    public static class NavigationRegistrationExtensions
    {
        public static void RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name = null) where TView : Page
            => PageNavigationRegistry.Register(name ?? typeof(TView).Name, typeof(TView), null);

        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string name = null) where TView : Page
            => PageNavigationRegistry.Register(name ?? typeof(TView).Name, typeof(TView), typeof(TViewModel));
    }
}
