// Stand-in for Prism's navigation lifecycle interfaces (Prism.Forms). Each is called on the page and then
// on its BindingContext (view model): IInitialize and IInitializeAsync before the page is shown,
// OnNavigatedFrom on the page left, OnNavigatedTo on the page reached, Destroy on a page removed.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Prism.Navigation
{
    public interface IInitialize
    {
        void Initialize(INavigationParameters parameters);
    }

    public interface IInitializeAsync
    {
        Task InitializeAsync(INavigationParameters parameters);
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationAware : INavigatedAware
    {
    }

    public interface IDestructible
    {
        void Destroy();
    }

    // A navigation service that navigates from one page.
    public interface IPageAware
    {
        Page Page { get; set; }
    }
}
