// Stand-in for VContainer's IObjectResolver and the container behind it (namespace VContainer): resolution by type
// through the scope and then its parents (the last registration of a type wins), creation with constructor injection
// then [Inject] fields, singletons kept by the scope that registered them, and disposal of what a scope holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VContainer.Unity;

namespace VContainer
{
    public interface IObjectResolver
    {
        object Resolve(Type type);

        /// <summary>Writes every [Inject] field of the object, base-class fields included.</summary>
        void Inject(object instance);
    }

    public static class ObjectResolverExtensions
    {
        public static T Resolve<T>(this IObjectResolver resolver) => (T)resolver.Resolve(typeof(T));
    }

    internal sealed class ScopeContainer : IObjectResolver
    {
        static readonly Dictionary<Type, FieldInfo[]> _injectFields = new();

        readonly ScopeContainer _parent;
        readonly List<RegistrationBuilder> _registrations;
        readonly Dictionary<Type, RegistrationBuilder> _byType = new();
        // Singletons registered here and scoped objects resolved through here, in creation order.
        readonly Dictionary<RegistrationBuilder, object> _shared = new();
        readonly List<object> _created = new();
        readonly HashSet<object> _injected = new(ReferenceEqualityComparer.Instance);
        readonly List<object> _entryPoints = new();
        bool _disposed;

        internal ScopeContainer(ScopeContainer parent, List<RegistrationBuilder> registrations)
        {
            _parent = parent;
            _registrations = registrations;
            _byType[typeof(IObjectResolver)] = new RegistrationBuilder(typeof(ScopeContainer), typeof(IObjectResolver), Lifetime.Singleton, this, false);
            foreach (var r in registrations)
            {
                foreach (var t in r.ServiceTypes) _byType[t] = r;
            }
        }

        #region Resolve

        public object Resolve(Type type)
        {
            for (var c = this; c != null; c = c._parent)
            {
                if (c._byType.TryGetValue(type, out var r)) return Get(r, c);
            }
            throw new VContainerException($"No such registration of type: {type}");
        }

        object Get(RegistrationBuilder r, ScopeContainer owner)
        {
            if (r.Instance != null) return r.Instance;
            if (r.Lifetime == Lifetime.Transient) return Create(r.ImplementationType);
            // A singleton lives in the scope that registered it and takes its dependencies from there; a scoped
            // registration gets one object per scope it is resolved through.
            var holder = r.Lifetime == Lifetime.Singleton ? owner : this;
            if (!holder._shared.TryGetValue(r, out var obj))
            {
                obj = holder.Create(r.ImplementationType);
                holder._shared[r] = obj;
                holder._created.Add(obj);
            }
            return obj;
        }

        object Create(Type type)
        {
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (ctor == null || type.IsAbstract) throw new VContainerException($"{type} has no public constructor to create it with");
            var obj = ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
            Inject(obj);
            return obj;
        }

        public void Inject(object instance)
        {
            foreach (var f in InjectFields(instance.GetType())) f.SetValue(instance, Resolve(f.FieldType));
        }

        static FieldInfo[] InjectFields(Type type)
        {
            lock (_injectFields)
            {
                if (!_injectFields.TryGetValue(type, out var fields))
                {
                    var list = new List<FieldInfo>();
                    for (var t = type; t != null; t = t.BaseType)
                    {
                        list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .Where(f => f.IsDefined(typeof(InjectAttribute), false)));
                    }
                    _injectFields[type] = fields = list.ToArray();
                }
                return fields;
            }
        }

        #endregion

        #region Build steps (driven by LifetimeScope)

        /// <summary>Injects the object unless this scope already did.</summary>
        internal void InjectOnce(object instance)
        {
            if (_injected.Add(instance)) Inject(instance);
        }

        internal void InjectComponents()
        {
            foreach (var r in _registrations.Where(r => r.IsComponent)) InjectOnce(r.Instance);
        }

        /// <summary>
        /// Gets every registration that is an IInitializable or IStartable (creating singletons) and initializes
        /// each object once.
        /// </summary>
        internal void Initialize()
        {
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            foreach (var r in _registrations)
            {
                if (!typeof(IInitializable).IsAssignableFrom(r.ImplementationType) && !typeof(IStartable).IsAssignableFrom(r.ImplementationType)) continue;
                try
                {
                    var obj = Get(r, this);
                    if (seen.Add(obj)) _entryPoints.Add(obj);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
            foreach (var obj in _entryPoints.OfType<IInitializable>()) Guard(obj.Initialize);
        }

        internal void Start()
        {
            if (_disposed) return;
            foreach (var obj in _entryPoints.OfType<IStartable>()) Guard(obj.Start);
        }

        /// <summary>Disposes the IDisposable instances registered here and the objects this scope created, newest first.</summary>
        internal void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var owned = _registrations.Select(r => r.Instance).Where(o => o != null).Concat(_created).OfType<IDisposable>().Where(seen.Add).Reverse().ToList();
            foreach (var d in owned) Guard(d.Dispose);
        }

        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        #endregion
    }
}
