// Stand-in for VContainer's registration API (namespace VContainer): [Inject], Lifetime, IContainerBuilder,
// RegistrationBuilder and the Register/RegisterInstance extensions. A registration names an implementation (a type
// the container creates, or an instance handed in) and the types it is resolved by: the As* calls, or the type
// argument of the Register call when none is made.
using System;
using System.Collections.Generic;

namespace VContainer
{
    /// <summary>Marks a field the container writes when it injects the object (readonly and base-class fields too).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class InjectAttribute : Attribute { }

    public enum Lifetime { Transient, Singleton, Scoped }

    /// <summary>Thrown for a type nothing is registered by, or a registration that cannot be made or created.</summary>
    public sealed class VContainerException : Exception
    {
        public VContainerException(string message) : base(message) { }
    }

    public interface IContainerBuilder
    {
        RegistrationBuilder Register(RegistrationBuilder registrationBuilder);

        /// <summary>Runs once the container is built, after its components are injected.</summary>
        void RegisterBuildCallback(Action<IObjectResolver> callback);
    }

    public sealed class RegistrationBuilder
    {
        internal readonly Type ImplementationType;
        internal readonly Lifetime Lifetime;
        internal readonly object Instance;
        internal readonly bool IsComponent;
        readonly Type _defaultType;
        readonly List<Type> _interfaceTypes = new();

        internal RegistrationBuilder(Type implementationType, Type defaultType, Lifetime lifetime, object instance, bool isComponent)
        {
            ImplementationType = implementationType;
            _defaultType = defaultType;
            Lifetime = lifetime;
            Instance = instance;
            IsComponent = isComponent;
        }

        /// <summary>The types this registration is resolved by.</summary>
        internal IReadOnlyList<Type> ServiceTypes => _interfaceTypes.Count > 0 ? _interfaceTypes : new[] { _defaultType };

        public RegistrationBuilder As(Type interfaceType)
        {
            if (!interfaceType.IsAssignableFrom(ImplementationType))
            {
                throw new VContainerException($"{ImplementationType} is not assignable to {interfaceType}");
            }
            if (!_interfaceTypes.Contains(interfaceType)) _interfaceTypes.Add(interfaceType);
            return this;
        }

        public RegistrationBuilder AsImplementedInterfaces()
        {
            foreach (var i in ImplementationType.GetInterfaces()) As(i);
            return this;
        }
    }

    public static class ContainerBuilderExtensions
    {
        public static RegistrationBuilder Register<T>(this IContainerBuilder builder, Lifetime lifetime) =>
            builder.Register(new RegistrationBuilder(typeof(T), typeof(T), lifetime, null, false));

        public static RegistrationBuilder Register<TInterface, TImplement>(this IContainerBuilder builder, Lifetime lifetime)
            where TImplement : TInterface =>
            builder.Register(new RegistrationBuilder(typeof(TImplement), typeof(TInterface), lifetime, null, false).As(typeof(TInterface)));

        /// <summary>Registers an existing object. It is not injected: RegisterBuildCallback can do that.</summary>
        public static RegistrationBuilder RegisterInstance<TInterface>(this IContainerBuilder builder, TInterface instance)
        {
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            return builder.Register(new RegistrationBuilder(instance.GetType(), typeof(TInterface), Lifetime.Singleton, instance, false));
        }
    }
}
