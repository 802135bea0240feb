// Stand-in for Unity's Addressables package, UnityEngine.ResourceManagement.ResourceProviders: SceneInstance (a scene
// loaded through Addressables, activated by ActivateAsync when it was loaded with activateOnLoad false) and
// SceneReleaseMode.
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public enum SceneReleaseMode { ReleaseSceneWhenSceneUnloaded }

    public struct SceneInstance
    {
        internal SceneInstance(Scene scene) => Scene = scene;

        public Scene Scene { get; }

        /// <summary>Wakes the scene's objects on the next frame; the operation is done once they have woken.</summary>
        public AsyncOperation ActivateAsync()
        {
            var scene = Scene;
            var operation = new AsyncOperation();
            EngineLoop.Context.Post(_ =>
            {
                EngineLoop.ActivateScene(scene);
                operation.Complete();
            }, null);
            return operation;
        }
    }
}
