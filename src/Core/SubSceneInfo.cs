/*
 * Holds a loaded scene instance together with the addressable path it was loaded from.
 */
using VContainer.Unity;
using UnityEngine.ResourceManagement.ResourceProviders;
using Animancer;
using R3;
using ObservableCollections;

namespace Telbenix.Core
{
    public abstract class SubSceneInfo
    {
        public SceneInstance sceneInstance;
        public string currentSubSceneAddressablePath = string.Empty;
    }
}
