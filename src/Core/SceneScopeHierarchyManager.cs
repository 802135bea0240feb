using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// Scene과 GameObject에 대한 LifetimeScope Parent 계층 구조 정보를 관리하는 정적 관리자 클래스.
    /// Scene 내에서 SceneScope와 ChildScope 간의 부모-자식 관계를 설정하기 위해
    /// 계층 정보를 등록/조회/해제하는 기능을 제공함.
    /// </summary>
    public static class SceneScopeHierarchyManager
    {
        /// <summary>
        /// Scene을 키로 사용하여 SceneScope의 부모 LifetimeScope를 저장하는 딕셔너리.
        /// </summary>
        private static readonly Dictionary<Scene, LifetimeScope> _sceneToParentScope = new();

        /// <summary>
        /// GameObject를 키로 사용하여 ChildScope의 부모 LifetimeScope를 저장하는 딕셔너리.
        /// </summary>
        private static readonly Dictionary<GameObject, LifetimeScope> _gameObjectToParentScope = new();

        /// <summary>
        /// SceneScopeHierarchyManager를 시작함.
        /// </summary>
        public static void Start()
        {
            // Start must run before any scene that has a registration unloads; otherwise that
            // scene's entry is never removed automatically. Calling Start twice subscribes the
            // handler twice.
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        /// <summary>
        /// SceneScopeHierarchyManager를 종료하고 리소스를 정리함.
        /// </summary>
        public static void Stop()
        {
            // Both maps are emptied, so any registration not yet consumed by a scope is dropped.
            _gameObjectToParentScope.Clear();
            _sceneToParentScope.Clear();

            // Unsubscribing after the clear leaves no handler pointing at the emptied maps.
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        /// <summary>
        /// 지정된 Scene에 대한 부모 LifetimeScope 정보를 등록함.
        /// 기존에 등록된 정보가 있으면 덮어씀.
        /// </summary>
        /// <param name="scene">부모 정보를 등록할 Scene</param>
        /// <param name="parentScope">부모 역할을 할 LifetimeScope</param>
        public static void RegisterParentScope(Scene scene, LifetimeScope parentScope)
        {
            // Scene is a value key. Registering the same scene again replaces the earlier parent.
            _sceneToParentScope[scene] = parentScope;
        }

        /// <summary>
        /// 지정된 Scene에 대한 부모 LifetimeScope 정보를 해제함.
        /// </summary>
        /// <param name="scene">부모 정보를 해제할 Scene</param>
        /// <param name="parentScope">해제된 부모 LifetimeScope (해제 실패 시 null)</param>
        /// <returns>해제 성공 여부 (등록된 정보가 없으면 false)</returns>
        public static bool UnregisterParentScope(Scene scene, out LifetimeScope parentScope)
        {
            // Lookup and removal happen together, so each registration is single-use. A second
            // lookup for the same scene returns false with a null parent.
            return _sceneToParentScope.Remove(scene, out parentScope);
        }

        /// <summary>
        /// 지정된 GameObject에 대한 부모 LifetimeScope 정보를 등록함.
        /// 기존에 등록된 정보가 있으면 덮어씀.
        /// </summary>
        /// <param name="gameObject">부모 정보를 등록할 GameObject</param>
        /// <param name="parentScope">부모 역할을 할 LifetimeScope</param>
        public static void RegisterParentScope(GameObject gameObject, LifetimeScope parentScope)
        {
            // The GameObject stays in the map as a key until a ChildScope consumes it or Stop
            // runs. Registering the same object again replaces the earlier parent.
            _gameObjectToParentScope[gameObject] = parentScope;
        }

        /// <summary>
        /// 지정된 GameObject에 대한 부모 LifetimeScope 정보를 해제함.
        /// </summary>
        /// <param name="gameObject">부모 정보를 해제할 GameObject</param>
        /// <param name="parentScope">해제된 부모 LifetimeScope (해제 실패 시 null)</param>
        /// <returns>해제 성공 여부 (등록된 정보가 없으면 false)</returns>
        public static bool UnregisterParentScope(GameObject gameObject, out LifetimeScope parentScope)
        {
            // Same single-use rule as the scene overload: the first caller takes the entry.
            return _gameObjectToParentScope.Remove(gameObject, out parentScope);
        }

        /// <summary>
        /// Scene이 언로드될 때 해당 Scene 정보를 정리함.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            // Only scene entries are dropped on unload. GameObject entries are left for their
            // ChildScope or for Stop.
            _sceneToParentScope.Remove(scene);
        }
    }
}
