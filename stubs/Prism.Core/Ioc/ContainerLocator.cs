// Stand-in for Prism's ContainerLocator (Prism.Core): the application's container, set by PrismApplication.
using System;

namespace Prism.Ioc
{
    public static class ContainerLocator
    {
        private static Func<IContainerExtension> s_factory;
        private static IContainerExtension s_current;

        public static IContainerExtension Current => s_current ?? (s_current = s_factory?.Invoke());

        public static IContainerProvider Container => Current;

        public static void SetContainerExtension(Func<IContainerExtension> factory)
        {
            s_factory = factory;
        }

        public static void ResetContainer()
        {
            s_current = null;
            s_factory = null;
        }
    }
}
