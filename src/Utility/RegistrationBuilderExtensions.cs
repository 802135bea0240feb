/*
 * VContainer registration helpers that register a type, a component or an existing instance under
 * its own type, each base class above it except object, and every interface it implements. The
 * Until variants end the base-class walk at a given type, either including or excluding it; when
 * stopAt is null or not among the ancestors, they walk the whole chain. The instance variants also
 * queue a build callback that injects into the instance once the container is built.
 */
using System;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Utility
{
    public static class RegistrationBuilderExtensions
    {
        public static RegistrationBuilder RegisterWithBaseTypesAndSelfAndInterfaces<T>(this IContainerBuilder builder, Lifetime lifetime)
        {
            RegistrationBuilder result = builder.Register<T>(lifetime);
            
            // Example: for C deriving from B deriving from A, this registers C, B and A; object is
            // never added.
            for (Type baseType = typeof(T); (baseType != null && baseType != typeof(object)); baseType = baseType.BaseType)
            {
                result.As(baseType);
            }
                    
            result.AsImplementedInterfaces();

            return result;
        }
        
        public static RegistrationBuilder RegisterWithBaseTypesAndSelfAndInterfacesUntil<T>(this IContainerBuilder builder, Lifetime lifetime, Type stopAt = null, bool includeStopAt = true)
        {
            RegistrationBuilder result = builder.Register<T>(lifetime);
            
            for (Type baseType = typeof(T); (baseType != null && baseType != typeof(object)); baseType = baseType.BaseType)
            {
                // Example for C : B : A with stopAt B: includeStopAt true registers C and B, false
                // registers only C; if stopAt is T itself and excluded, only the interfaces are
                // registered.
                if ((baseType == stopAt) && (includeStopAt == false)) break;

                result.As(baseType);

                if (baseType == stopAt) break;
            }
                    
            result.AsImplementedInterfaces();

            return result;
        }
        
        public static RegistrationBuilder RegisterComponentWithBaseTypesAndSelfAndInterfaces(this IContainerBuilder builder, object instance)
        {
            RegistrationBuilder result = builder.RegisterComponent(instance);
            
            // Walks from the runtime type, so an object passed through a base-typed reference
            // still registers as its most derived class.
            for (Type baseType = instance.GetType(); (baseType != null && baseType != typeof(object)); baseType = baseType.BaseType)
            {
                result.As(baseType);
            }
                    
            result.AsImplementedInterfaces();

            return result;
        }
        
        public static RegistrationBuilder RegisterComponentWithBaseTypesAndSelfAndInterfacesUntil(this IContainerBuilder builder, object instance, Type stopAt = null, bool includeStopAt = true)
        {
            RegistrationBuilder result = builder.RegisterComponent(instance);
            
            for (Type baseType = instance.GetType(); (baseType != null && baseType != typeof(object)); baseType = baseType.BaseType)
            {
                if ((baseType == stopAt) && (includeStopAt == false)) break;

                result.As(baseType);

                if (baseType == stopAt) break;
            }
                    
            result.AsImplementedInterfaces();

            return result;
        }

        public static RegistrationBuilder RegisterInstanceWithBaseTypesAndSelfAndInterfaces(this IContainerBuilder builder, object instance)
        {
            // Injection happens in the callback once the container is built, so the instance's
            // dependencies are not yet filled during registration.
            builder.RegisterBuildCallback(_container => _container.Inject(instance));
            
            RegistrationBuilder result = builder.RegisterInstance(instance);
            
            for (Type baseType = instance.GetType(); (baseType != null && baseType != typeof(object)); baseType = baseType.BaseType)
            {
                result.As(baseType);
            }
                    
            result.AsImplementedInterfaces();

            return result;
        }
        
        public static RegistrationBuilder RegisterInstanceWithBaseTypesAndSelfAndInterfacesUntil(this IContainerBuilder builder, object instance, Type stopAt = null, bool includeStopAt = true)
        {
            builder.RegisterBuildCallback(_container => _container.Inject(instance));
            
            RegistrationBuilder result = builder.RegisterInstance(instance);
            
            for (Type baseType = instance.GetType(); (baseType != null && baseType != typeof(object)); baseType = baseType.BaseType)
            {
                // Same stop rule as the other Until variants, applied to the instance's runtime
                // type.
                if ((baseType == stopAt) && (includeStopAt == false)) break;

                result.As(baseType);

                if (baseType == stopAt) break;
            }
                    
            result.AsImplementedInterfaces();

            return result;
        }
    }
}
