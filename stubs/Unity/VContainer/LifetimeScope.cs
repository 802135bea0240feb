// Stand-in for VContainer's Unity integration (namespace VContainer.Unity): LifetimeScope, the IInitializable and
// IStartable entry points and RegisterComponent. A scope builds its container in Awake: Configure, itself and the
// resolver registered, components and autoInjectGameObjects' hierarchies injected, build callbacks, Initialize at
// once, Start on the next frame; on destroy it disposes what it holds.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace VContainer.Unity
{
    public interface IInitializable
    {
        void Initialize();
    }

    public interface IStartable
    {
        void Start();
    }

    public static class ContainerBuilderUnityExtensions
    {
        /// <summary>Registers a component of the scene; the scope injects it when it builds.</summary>
        public static RegistrationBuilder RegisterComponent<TInterface>(this IContainerBuilder builder, TInterface component)
        {
            if (component == null) throw new ArgumentNullException(nameof(component));
            return builder.Register(new RegistrationBuilder(component.GetType(), typeof(TInterface), Lifetime.Singleton, component, true));
        }
    }

    public class LifetimeScope : MonoBehaviour
    {
        sealed class ContainerBuilder : IContainerBuilder
        {
            internal readonly List<RegistrationBuilder> Registrations = new();
            internal readonly List<Action<IObjectResolver>> BuildCallbacks = new();

            public RegistrationBuilder Register(RegistrationBuilder registrationBuilder)
            {
                Registrations.Add(registrationBuilder);
                return registrationBuilder;
            }

            public void RegisterBuildCallback(Action<IObjectResolver> callback) => BuildCallbacks.Add(callback);
        }

        public List<GameObject> autoInjectGameObjects = new();

        ScopeContainer _container;

        public IObjectResolver Container => _container;

        public LifetimeScope Parent { get; private set; }

        protected virtual LifetimeScope FindParent() => null;

        protected virtual void Configure(IContainerBuilder builder) { }

        protected virtual void Awake()
        {
            Parent = FindParent();
            var builder = new ContainerBuilder();
            // A failing Configure still leaves what it registered before failing: the container is built from that,
            // and the exception is rethrown once the scope is up.
            ExceptionDispatchInfo configureError = null;
            try { Configure(builder); }
            catch (Exception e) { configureError = ExceptionDispatchInfo.Capture(e); }
            builder.RegisterInstance<LifetimeScope>(this).As(GetType());

            _container = new ScopeContainer(Parent != null ? Parent._container : null, builder.Registrations);
            _container.InjectComponents();
            foreach (var go in autoInjectGameObjects)
            {
                if (go == null) continue;
                foreach (var component in go.GetComponentsInChildren<Component>(true)) _container.InjectOnce(component);
            }
            foreach (var callback in builder.BuildCallbacks) callback(_container);
            _container.Initialize();
            var container = _container;
            EngineLoop.Context.Post(_ => container.Start(), null);

            configureError?.Throw();
        }

        protected virtual void OnDestroy() => _container?.Dispose();
    }
}
