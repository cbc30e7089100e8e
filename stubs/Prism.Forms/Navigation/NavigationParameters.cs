// Stand-in for Prism's INavigationParameters, NavigationParameters, NavigationMode and GetNavigationMode
// (Prism.Forms). The navigation mode is kept apart from the values, so it is not among them.
using Prism.Common;

namespace Prism.Navigation
{
    public enum NavigationMode
    {
        Back,
        New
    }

    public interface INavigationParameters : IParameters
    {
    }

    public class NavigationParameters : ParametersBase, INavigationParameters
    {
        internal NavigationMode NavigationMode { get; set; } = NavigationMode.New;
    }

    public static class INavigationParametersExtensions
    {
        public static NavigationMode GetNavigationMode(this INavigationParameters parameters)
            => (parameters as NavigationParameters)?.NavigationMode ?? NavigationMode.New;
    }
}
