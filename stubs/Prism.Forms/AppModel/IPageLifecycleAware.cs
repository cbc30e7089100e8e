// Stand-in for Prism's IPageLifecycleAware (Prism.AppModel): called when the page (or its view model)
// appears on or disappears from the screen.
namespace Prism.AppModel
{
    public interface IPageLifecycleAware
    {
        void OnAppearing();

        void OnDisappearing();
    }
}
