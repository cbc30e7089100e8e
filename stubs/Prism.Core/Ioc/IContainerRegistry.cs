// Stand-in for Prism's IContainerRegistry (Prism.Core). A later registration of a type wins for Resolve;
// IEnumerable<T> gets every registration of T.
using System;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        IContainerRegistry RegisterInstance(Type type, object instance);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry Register(Type from, Type to);

        bool IsRegistered(Type type);
    }
}
