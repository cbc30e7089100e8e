// Stand-in for Prism.Plugin.Popups' RegisterPopupNavigationService: navigation services that handle popups.
using Prism.Ioc;
using Prism.Navigation;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Services;

namespace Prism.Plugin.Popups
{
    public static class PopupRegistrationExtensions
    {
        public static IContainerRegistry RegisterPopupNavigationService(this IContainerRegistry containerRegistry)
        {
            PopupPageNavigationService.ListenToPopups();
            containerRegistry.RegisterInstance<IPopupNavigation>(PopupNavigation.Instance);
            return containerRegistry.Register<INavigationService, PopupPageNavigationService>();
        }
    }
}
