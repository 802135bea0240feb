// Stand-in for UnityEngine.SceneManagement: Scene (a handle with value equality), SceneManager's active scene
// and sceneUnloaded event, and the load parameter types. Scenes are created and unloaded through EngineLoop.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;

        /// <summary>
        /// Only the load mode is held; Unity's LoadSceneParameters also carries a localPhysicsMode.
        /// </summary>
        public LoadSceneParameters(LoadSceneMode mode) => loadSceneMode = mode;
    }

    public readonly struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle) => this.handle = handle;

        public int handle { get; }
        public string name => EngineLoop.SceneName(handle);
        public bool isLoaded => EngineLoop.SceneIsLoaded(handle);
        public bool IsValid() => EngineLoop.SceneExists(handle);

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => EngineLoop.CreationScene;

        internal static void RaiseSceneUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
    }
}
