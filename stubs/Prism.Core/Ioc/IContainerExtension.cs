// Stand-in for Prism's IContainerExtension (Prism.Core): a container that registers and resolves.
namespace Prism.Ioc
{
    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }
}
