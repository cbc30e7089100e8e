// Stand-in for Prism's IContainerProvider (Prism.Core): resolves registered and concrete types.
using System;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);

        // Each (Type, Instance) pair answers a constructor parameter of that type of the resolved type.
        object Resolve(Type type, params (Type Type, object Instance)[] parameters);
    }
}
