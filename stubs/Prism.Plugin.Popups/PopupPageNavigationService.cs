// Stand-in for Prism.Plugin.Popups' PopupPageNavigationService: PageNavigationService that shows pages
// derived from Rg.Plugins.Popup's PopupPage through PopupNavigation, goes back from a popup by removing it,
// and on absolute navigation, or navigation from a popup to a page, first removes all popups. A popup closed
// outside it (its own code, a background click) still gets OnNavigatedFrom/Destroy and the page below OnNavigatedTo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Navigation;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Prism.Plugin.Popups
{
    public class PopupPageNavigationService : PageNavigationService
    {
        private static bool s_listening;

        public PopupPageNavigationService(IContainerProvider container)
            : base(container)
        {
        }

        internal static void ListenToPopups()
        {
            if (s_listening)
                return;
            s_listening = true;
            PopupNavigation.Instance.Popped += (s, e) =>
                OnSystemGoBack(e.Page, PopupNavigation.Instance.PopupStack.LastOrDefault() ?? GetDisplayedPage());
        }

        protected override Page GetCurrentPage() => PopupNavigation.Instance.PopupStack.LastOrDefault() ?? base.GetCurrentPage();

        protected override bool IsPopup(Type pageType) => typeof(PopupPage).IsAssignableFrom(pageType);

        protected override Task PushPopupAsync(Page page, bool animated) => PopupNavigation.Instance.PushAsync((PopupPage)page, animated);

        protected override Task PopPopupAsync(Page page, bool animated) => PopupNavigation.Instance.RemovePageAsync((PopupPage)page, animated);

        protected override Task RemovePopupsAsync(List<Page> removed)
        {
            removed.AddRange(PopupNavigation.Instance.PopupStack.Reverse());
            return PopupNavigation.Instance.PopAllAsync(false);
        }
    }
}
