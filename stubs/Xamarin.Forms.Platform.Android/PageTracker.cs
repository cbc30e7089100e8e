// Headless stand-in for the part of Xamarin.Forms' Android renderers that tells pages they appear and
// disappear: after each change of the main page, the modal stack, a NavigationPage's or TabbedPage's
// current page or a FlyoutPage's Detail, pages that left the screen get SendDisappearing and pages that
// came on it SendAppearing (run on the main loop, after the change).
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class PageTracker
    {
        private readonly Application _application;
        private readonly HashSet<Page> _watched = new HashSet<Page>();
        private List<Page> _shown = new List<Page>();
        private bool _scheduled;

        public PageTracker(Application application)
        {
            _application = application;
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Schedule();
            };
            application.ModalPushed += (s, e) => Schedule();
            application.ModalPopped += (s, e) => Schedule();
        }

        public void Schedule()
        {
            if (_scheduled)
                return;
            _scheduled = true;
            MainLoop.Post(Update);
        }

        private void Update()
        {
            _scheduled = false;
            var mainPage = _application.MainPage;
            var shown = new List<Page>();
            Collect(mainPage?.Navigation.ModalStack.LastOrDefault() ?? mainPage, shown);
            foreach (var page in _shown.Where(p => !shown.Contains(p)).Reverse())
                page.SendDisappearing();
            foreach (var page in shown.Where(p => !_shown.Contains(p)))
                page.SendAppearing();
            _shown = shown;
        }

        private void Collect(Page page, List<Page> shown)
        {
            if (page == null)
                return;
            shown.Add(page);
            if (page is FlyoutPage flyoutPage)
            {
                Watch(page);
                Collect(flyoutPage.Flyout, shown);
                Collect(flyoutPage.Detail, shown);
            }
            else if (page is NavigationPage navigationPage)
            {
                Watch(page);
                Collect(navigationPage.CurrentPage, shown);
            }
            else if (page is MultiPage<Page> multiPage)
            {
                Watch(page);
                Collect(multiPage.CurrentPage, shown);
            }
        }

        private void Watch(Page page)
        {
            if (!_watched.Add(page))
                return;
            page.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "CurrentPage" || e.PropertyName == nameof(FlyoutPage.Detail) || e.PropertyName == nameof(FlyoutPage.Flyout))
                    Schedule();
            };
        }
    }
}
