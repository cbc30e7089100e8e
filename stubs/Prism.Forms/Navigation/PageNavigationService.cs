// Stand-in for Prism's PageNavigationService (Prism.Forms). Navigates from its page (or, without one,
// from the page on show) by registered page names:
// - "/A/B": builds the pages and makes them the application's MainPage (modal pages and popups go);
// - "NavigationPage/A/B": a new NavigationPage with A as root and B pushed; from a FlyoutPage it becomes
//   the Detail, where a Detail NavigationPage whose root is already an A is reused (popped to its root,
//   A initialized again); elsewhere it is shown modally;
// - "A": pushed on the NavigationPage of the page, else shown modally; popups (see the popup plugin);
//   from a popup, the popups go first.
// Order of calls: each new page is made, gets its view model as BindingContext, Initialize and
// InitializeAsync; then it is shown; then OnNavigatedFrom on the page left and OnNavigatedTo on each new
// page; then Disappearing and Destroy on the pages removed. GoBackAsync: OnNavigatedFrom, pop,
// OnNavigatedTo (mode Back) on the page revealed, Disappearing and Destroy on the page left. A page
// closed outside the service (back button, PopAsync) gets the same. Appearing/Disappearing of a page
// reach IPageLifecycleAware. Failures are returned, not thrown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.AppModel;
using Prism.Ioc;
using Xamarin.Forms;

namespace Prism.Navigation
{
    public class PageNavigationService : INavigationService, IPageAware
    {
        // Above zero while this service pops pages itself, so the pop events are not taken for the system's.
        private static int s_popping;

        private readonly IContainerProvider _container;

        public PageNavigationService(IContainerProvider container)
        {
            _container = container;
        }

        public Page Page { get; set; }

        public Task<INavigationResult> NavigateAsync(string name) => NavigateAsync(name, null, null, true);

        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters) => NavigateAsync(name, parameters, null, true);

        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            try
            {
                // No page is asked whether navigation may go ahead. Prism asks the page being
                // left, and its view model, through IConfirmNavigation or IConfirmNavigationAsync,
                // and cancels when they refuse. GoBackAsync skips this check in the same way.
                var navigationParameters = Prepare(parameters, NavigationMode.New);
                // Each segment is looked up as a whole registered name. Prism parses a query
                // string such as "A?id=1" into parameters and understands "../" segments. Here
                // either one becomes a name lookup that throws KeyNotFoundException, returned as a
                // failed result unless a page was registered under that exact name.
                var segments = new Queue<string>(name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                var host = Page ?? GetCurrentPage();
                if (name.StartsWith("/") || host == null)
                    await NavigateAbsoluteAsync(segments, navigationParameters);
                else
                    await NavigateRelativeAsync(host, segments, navigationParameters, useModalNavigation, animated);
                return new NavigationResult(null);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Navigation to '{name}' failed: {e}");
                return new NavigationResult(e);
            }
        }

        public Task<INavigationResult> GoBackAsync() => GoBackAsync(null);

        public async Task<INavigationResult> GoBackAsync(INavigationParameters parameters)
        {
            try
            {
                var navigationParameters = Prepare(parameters, NavigationMode.Back);
                var page = Page ?? GetCurrentPage();
                Page leaving;
                Func<Task> pop;
                if (page != null && IsPopup(page.GetType()))
                {
                    leaving = page;
                    pop = () => PopPopupAsync(page, true);
                }
                else if (page?.Parent is NavigationPage navigationPage && navigationPage.StackDepth > 1)
                {
                    leaving = navigationPage.CurrentPage;
                    pop = () => navigationPage.PopAsync(true);
                }
                else
                {
                    leaving = GetModalRoot(page) ?? throw new InvalidOperationException("There is no page to go back to.");
                    pop = () => leaving.Navigation.PopModalAsync(true);
                }

                NavigatedFrom(Descend(leaving), navigationParameters);
                s_popping++;
                try
                {
                    await pop();
                }
                finally
                {
                    s_popping--;
                }
                NavigatedTo(GetCurrentPage(), navigationParameters);
                Destroy(leaving);
                return new NavigationResult(null);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Going back failed: {e}");
                return new NavigationResult(e);
            }
        }

        private async Task NavigateAbsoluteAsync(Queue<string> segments, NavigationParameters parameters)
        {
            var application = Application.Current;
            var from = GetCurrentPage();
            var created = new List<Page>();
            var page = await BuildAsync(segments, parameters, created);

            var removed = new List<Page>();
            s_popping++;
            try
            {
                await RemovePopupsAsync(removed);
                if (application.MainPage != null)
                {
                    while (application.MainPage.Navigation.ModalStack.Count > 0)
                        removed.Add(await application.MainPage.Navigation.PopModalAsync(false));
                    removed.Add(application.MainPage);
                }
                application.MainPage = page;
            }
            finally
            {
                s_popping--;
            }
            Complete(from, created, removed, parameters);
        }

        private async Task NavigateRelativeAsync(Page host, Queue<string> segments, NavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            var from = Descend(host);
            var created = new List<Page>();
            var removed = new List<Page>();
            var firstType = PageNavigationRegistry.GetPageType(segments.Peek());

            if (IsPopup(firstType))
            {
                var popup = await CreatePageAsync(segments.Dequeue(), parameters, created);
                await PushPopupAsync(popup, animated);
                Complete(from, created, removed, parameters);
                return;
            }

            if (IsPopup(host.GetType()))
            {
                s_popping++;
                try
                {
                    await RemovePopupsAsync(removed);
                }
                finally
                {
                    s_popping--;
                }
                host = GetDisplayedPage();
            }
            var navigationPage = host as NavigationPage ?? host.Parent as NavigationPage;

            if (host is FlyoutPage flyoutPage && useModalNavigation != true)
            {
                var detail = flyoutPage.Detail as NavigationPage;
                var names = segments.ToArray();
                if (detail != null && detail.GetType() == firstType && names.Length > 1
                    && detail.RootPage?.GetType() == PageNavigationRegistry.GetPageType(names[1]))
                {
                    segments.Dequeue();
                    segments.Dequeue();
                    removed.AddRange(detail.Pages.Skip(1).Reverse());
                    await detail.PopToRootAsync(false);
                    created.Add(detail.RootPage);
                    await InitializeAsync(detail.RootPage, parameters);
                    while (segments.Count > 0)
                        await detail.PushAsync(await CreatePageAsync(segments.Dequeue(), parameters, created), animated);
                }
                else
                {
                    var page = await BuildAsync(segments, parameters, created);
                    if (flyoutPage.Detail != null)
                        removed.Add(flyoutPage.Detail);
                    flyoutPage.Detail = page;
                }
                flyoutPage.IsPresented = false;
            }
            else if (navigationPage != null && useModalNavigation != true && !typeof(NavigationPage).IsAssignableFrom(firstType))
            {
                while (segments.Count > 0)
                    await navigationPage.PushAsync(await CreatePageAsync(segments.Dequeue(), parameters, created), animated);
            }
            else
            {
                var page = await BuildAsync(segments, parameters, created);
                await host.Navigation.PushModalAsync(page, animated);
            }
            Complete(from, created, removed, parameters);
        }

        // The first page of the path, with the rest of the path inside it (NavigationPage stack, FlyoutPage Detail).
        private async Task<Page> BuildAsync(Queue<string> segments, NavigationParameters parameters, List<Page> created)
        {
            var page = await CreatePageAsync(segments.Dequeue(), parameters, created);
            if (page is NavigationPage navigationPage)
            {
                while (segments.Count > 0)
                    await navigationPage.PushAsync(await CreatePageAsync(segments.Dequeue(), parameters, created), false);
            }
            else if (page is FlyoutPage flyoutPage && segments.Count > 0)
            {
                flyoutPage.Detail = await BuildAsync(segments, parameters, created);
            }
            else if (segments.Count > 0)
            {
                // Prism pushes the next page of the path modally over a page that is neither a
                // NavigationPage nor a FlyoutPage. Here a path such as "/A/B" with a content page
                // A fails with this exception instead.
                throw new NotSupportedException($"A {page.GetType().Name} cannot hold '{string.Join("/", segments)}'.");
            }
            return page;
        }

        private async Task<Page> CreatePageAsync(string name, NavigationParameters parameters, List<Page> created)
        {
            var page = (Page)_container.Resolve(PageNavigationRegistry.GetPageType(name));
            var navigationService = _container.Resolve<INavigationService>();
            if (navigationService is IPageAware pageAware)
                pageAware.Page = page;
            Xaml.Navigation.SetNavigationService(page, navigationService);

            var viewModelType = PageNavigationRegistry.GetViewModelType(name);
            if (viewModelType != null)
                page.BindingContext = _container.Resolve(viewModelType, (typeof(INavigationService), navigationService));

            page.Appearing += (s, e) => Invoke<IPageLifecycleAware>(page, p => p.OnAppearing());
            page.Disappearing += (s, e) => Invoke<IPageLifecycleAware>(page, p => p.OnDisappearing());
            if (page is NavigationPage navigationPage)
                navigationPage.Popped += (s, e) => OnSystemGoBack(e.Page, Descend(navigationPage.CurrentPage));

            created.Add(page);
            await InitializeAsync(page, parameters);
            return page;
        }

        private static async Task InitializeAsync(Page page, NavigationParameters parameters)
        {
            Invoke<IInitialize>(page, p => p.Initialize(parameters));
            if (page is IInitializeAsync view)
                await view.InitializeAsync(parameters);
            if (page.BindingContext is IInitializeAsync viewModel && !ReferenceEquals(viewModel, page)
                && !ReferenceEquals(viewModel, page.Parent?.BindingContext))
                await viewModel.InitializeAsync(parameters);
        }

        private static void Complete(Page from, List<Page> created, List<Page> removed, NavigationParameters parameters)
        {
            NavigatedFrom(from, parameters);
            foreach (var page in created)
                NavigatedTo(page, parameters);
            foreach (var page in removed)
                Destroy(page);
        }

        // A pop this service did not make (back button, Navigation.PopAsync, a popup closing itself).
        protected internal static void OnSystemGoBack(Page leaving, Page revealed)
        {
            if (s_popping > 0)
                return;
            var parameters = new NavigationParameters { NavigationMode = NavigationMode.Back };
            NavigatedFrom(Descend(leaving), parameters);
            NavigatedTo(revealed, parameters);
            Destroy(leaving);
        }

        private static NavigationParameters Prepare(INavigationParameters parameters, NavigationMode mode)
        {
            var navigationParameters = parameters as NavigationParameters;
            if (navigationParameters == null)
            {
                navigationParameters = new NavigationParameters();
                if (parameters != null)
                {
                    foreach (var entry in parameters)
                        navigationParameters.Add(entry.Key, entry.Value);
                }
            }
            navigationParameters.NavigationMode = mode;
            return navigationParameters;
        }

        private static void NavigatedFrom(Page page, INavigationParameters parameters)
        {
            if (page == null)
                return;
            Invoke<INavigatedAware>(page, p => p.OnNavigatedFrom(parameters));
            if (page is MultiPage<Page> multiPage && multiPage.CurrentPage != null)
                Invoke<INavigatedAware>(multiPage.CurrentPage, p => p.OnNavigatedFrom(parameters));
        }

        private static void NavigatedTo(Page page, INavigationParameters parameters)
        {
            if (page == null)
                return;
            Invoke<INavigatedAware>(page, p => p.OnNavigatedTo(parameters));
            if (page is MultiPage<Page> multiPage && multiPage.CurrentPage != null)
                Invoke<INavigatedAware>(multiPage.CurrentPage, p => p.OnNavigatedTo(parameters));
        }

        private static void Destroy(Page page)
        {
            if (page == null)
                return;
            if (page is NavigationPage navigationPage)
            {
                foreach (var child in navigationPage.Pages.Reverse().ToList())
                    Destroy(child);
            }
            else if (page is FlyoutPage flyoutPage)
            {
                Destroy(flyoutPage.Detail);
                Destroy(flyoutPage.Flyout);
            }
            else if (page is MultiPage<Page> multiPage)
            {
                foreach (var child in multiPage.Children)
                    Destroy(child);
            }
            page.SendDisappearing();
            Invoke<IDestructible>(page, p => p.Destroy());
        }

        // The page, then its own view model (read after the page's call, which may set it); a BindingContext
        // inherited from the parent (a NavigationPage in a FlyoutPage) is not the page's.
        private static void Invoke<T>(Page page, Action<T> action) where T : class
        {
            if (page is T view)
                action(view);
            if (page.BindingContext is T viewModel && !ReferenceEquals(viewModel, page)
                && !ReferenceEquals(viewModel, page.Parent?.BindingContext))
                action(viewModel);
        }

        private static Page GetModalRoot(Page page)
        {
            var modalStack = Application.Current?.MainPage?.Navigation.ModalStack;
            for (Element element = page; element != null; element = element.Parent)
            {
                if (element is Page candidate && modalStack != null && modalStack.Contains(candidate))
                    return candidate;
            }
            return null;
        }

        private static Page Descend(Page page)
        {
            while (true)
            {
                if (page is FlyoutPage flyoutPage && flyoutPage.Detail != null)
                    page = flyoutPage.Detail;
                else if (page is NavigationPage navigationPage && navigationPage.CurrentPage != null)
                    page = navigationPage.CurrentPage;
                else
                    return page;
            }
        }

        // The page on show under any popups: the top modal page or the main page, down through
        // FlyoutPage.Detail and NavigationPage.CurrentPage.
        protected internal static Page GetDisplayedPage()
        {
            var mainPage = Application.Current?.MainPage;
            if (mainPage == null)
                return null;
            return Descend(mainPage.Navigation.ModalStack.LastOrDefault() ?? mainPage);
        }

        protected virtual Page GetCurrentPage() => GetDisplayedPage();

        protected virtual bool IsPopup(Type pageType) => false;

        protected virtual Task PushPopupAsync(Page page, bool animated) => throw new NotSupportedException("Popups need the popup navigation service.");

        protected virtual Task PopPopupAsync(Page page, bool animated) => throw new NotSupportedException("Popups need the popup navigation service.");

        protected virtual Task RemovePopupsAsync(List<Page> removed) => Task.CompletedTask;
    }
}
