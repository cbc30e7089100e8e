// Stand-in for Prism.DryIoc's container (DryIocContainerExtension). Registrations may be added while the
// application runs; the last registration of a type answers Resolve, every registration of T answers
// IEnumerable<T>, a singleton is made on first use. An unregistered concrete class is made on each
// Resolve. Constructors: the one with most parameters that can all be answered (registered types,
// IEnumerable<T>, the given instances, default values; failing that, also unregistered concrete classes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Prism.Ioc;

namespace Prism.DryIoc
{
    public class DryIocContainerExtension : IContainerExtension
    {
        private sealed class Registration
        {
            public Type Type;
            public bool Singleton;
            public object Instance;
        }

        private readonly Dictionary<Type, List<Registration>> _registrations = new Dictionary<Type, List<Registration>>();

        public IContainerRegistry RegisterInstance(Type type, object instance)
            => Add(type, new Registration { Type = instance.GetType(), Singleton = true, Instance = instance });

        public IContainerRegistry RegisterSingleton(Type from, Type to) => Add(from, new Registration { Type = to, Singleton = true });

        public IContainerRegistry Register(Type from, Type to) => Add(from, new Registration { Type = to });

        public bool IsRegistered(Type type)
        {
            lock (_registrations)
                return _registrations.ContainsKey(type);
        }

        public object Resolve(Type type) => Resolve(type, Array.Empty<(Type, object)>());

        public object Resolve(Type type, params (Type Type, object Instance)[] parameters)
        {
            Registration[] registrations = null;
            lock (_registrations)
            {
                if (_registrations.TryGetValue(type, out var list))
                    registrations = list.ToArray();
            }
            if (registrations != null)
                return Get(registrations[registrations.Length - 1], parameters);

            var itemType = GetEnumerableItemType(type);
            if (itemType != null)
            {
                lock (_registrations)
                    registrations = _registrations.TryGetValue(itemType, out var list) ? list.ToArray() : new Registration[0];
                var items = Array.CreateInstance(itemType, registrations.Length);
                for (var i = 0; i < registrations.Length; i++)
                    items.SetValue(Get(registrations[i], Array.Empty<(Type, object)>()), i);
                return items;
            }

            if (type.IsClass && !type.IsAbstract)
                return Construct(type, parameters);
            // An unresolvable type throws InvalidOperationException here, unlike the real Prism
            // DryIoc container, which throws its own container exception type.
            throw new InvalidOperationException($"{type.FullName} is not registered.");
        }

        private IContainerRegistry Add(Type type, Registration registration)
        {
            lock (_registrations)
            {
                if (!_registrations.TryGetValue(type, out var list))
                    _registrations[type] = list = new List<Registration>();
                list.Add(registration);
            }
            return this;
        }

        private object Get(Registration registration, (Type Type, object Instance)[] parameters)
        {
            if (!registration.Singleton)
                return Construct(registration.Type, parameters);
            lock (registration)
                return registration.Instance ?? (registration.Instance = Construct(registration.Type, Array.Empty<(Type, object)>()));
        }

        private object Construct(Type type, (Type Type, object Instance)[] parameters)
        {
            var constructors = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).ToList();
            var constructor = constructors.FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p, parameters, false)))
                ?? constructors.FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p, parameters, true)))
                ?? throw new InvalidOperationException($"No constructor of {type.FullName} has parameters that can all be resolved.");

            var arguments = constructor.GetParameters().Select(p => ResolveParameter(p, parameters)).ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private bool CanResolve(ParameterInfo parameter, (Type Type, object Instance)[] parameters, bool concreteClasses)
        {
            var type = parameter.ParameterType;
            return parameters.Any(p => p.Type == type) || IsRegistered(type) || GetEnumerableItemType(type) != null || parameter.HasDefaultValue
                || (concreteClasses && type.IsClass && !type.IsAbstract && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type));
        }

        private object ResolveParameter(ParameterInfo parameter, (Type Type, object Instance)[] parameters)
        {
            var type = parameter.ParameterType;
            foreach (var given in parameters)
            {
                if (given.Type == type)
                    return given.Instance;
            }
            if (parameter.HasDefaultValue && !IsRegistered(type))
                return parameter.DefaultValue;
            return Resolve(type);
        }

        private static Type GetEnumerableItemType(Type type)
            => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type.GetGenericArguments()[0] : null;
    }
}
