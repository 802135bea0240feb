// Stand-in for UnityEngine.GameObject, Component, Behaviour, MonoBehaviour, Transform and RectTransform: the
// object hierarchy with no renderer. Every transform is a RectTransform. Lifecycle messages are sent by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        internal bool _activeSelf = true;
        internal Scene _scene;
        readonly RectTransform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, SceneManager.GetActiveScene(), null) { }

        internal GameObject(string name, Scene scene, Transform parent)
        {
            this.name = name;
            _scene = scene;
            _transform = new RectTransform { name = name };
            _transform._gameObject = this;
            _components.Add(_transform);
            EngineLoop.Register(this);
            if (parent != null) _transform.SetParent(parent, false);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        /// <summary>Objects of a scene still loading (not yet activated) are not in the hierarchy yet.</summary>
        public bool activeInHierarchy => !_isDestroyed && _activeSelf &&
                                         (_transform._parent == null ? EngineLoop.SceneIsLoaded(_scene.handle) : _transform._parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any int is stored as the layer here, whereas Unity only accepts layers 0 to 31 and
        /// reports an error for any other value.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => _transform._parent == null ? _scene : _transform.root.gameObject._scene;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) EngineLoop.OnActiveChanged(this, activeInHierarchy);
        }

        #region Components

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = AddComponentUnawake(type, true);
            EngineLoop.WakeHierarchy(this);
            return c;
        }

        internal Component AddComponentUnawake(Type type, bool withRequired)
        {
            if (withRequired)
            {
                foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                {
                    foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    {
                        if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponentUnawake(t, true);
                    }
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            // The component gets a copy of the GameObject's name only at this point, so renaming
            // the GameObject later does not reach it; in Unity a component's name always reads and
            // writes its GameObject's name.
            c.name = name;
            c._gameObject = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._isDestroyed && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => _components.Where(c => !c._isDestroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            Collect(results, includeInactive);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(results, includeInactive);
        }

        void Collect<T>(List<T> results, bool includeInactive)
        {
            if (_isDestroyed || (!includeInactive && !activeInHierarchy)) return;
            results.AddRange(_components.Where(c => !c._isDestroyed).OfType<T>());
            foreach (var child in _transform._children.ToArray()) child.gameObject.Collect(results, includeInactive);
        }

        #endregion
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal List<IDisposable> _onDestroy;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                EngineLoop.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> _stack = new();
        internal readonly MonoBehaviour _owner;
        internal object _waitingOn;
        internal bool _isDone;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) => _seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _onEnableCalled, _started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutines(c => c._owner == this && c == routine);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// worldPositionStays is ignored and no position or size changes, since world positions are
        /// not modelled; Unity adjusts the local position, rotation and scale when it is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (_parent == parent) return;
            bool before = gameObject.activeInHierarchy;
            var scene = gameObject.scene;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            gameObject._scene = scene;
            if (before != gameObject.activeInHierarchy) EngineLoop.OnActiveChanged(gameObject, gameObject.activeInHierarchy);
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place because root order within a scene is not modelled;
            // Unity reorders root objects within their scene too.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current._children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    /// <summary>
    /// A rect transform with no layout engine: its rect is its sizeDelta centred on its position.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Rect rect => new Rect(-sizeDelta.x * 0.5f, -sizeDelta.y * 0.5f, sizeDelta.x, sizeDelta.y);
    }
}
