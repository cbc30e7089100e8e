/*
 * Hands Android components that the container does not build (services, receivers) the app's logger.
 */
using Obrabex.Mobile.Common.Contracts;
using Prism.Ioc;

namespace Obrabex.Mobile.Droid.Helpers
{
    public static class LoggerProvider
    {
        public static ILogger GetLogger()
        {
            return ContainerLocator.Container.Resolve<ILogger>();
        }
    }
}
