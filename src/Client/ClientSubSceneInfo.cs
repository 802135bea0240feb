/*
 * Extends SubSceneInfo with a finished flag and the addressable path of the next sub-scene.
 */
using Telbenix.Core;
using UnityEngine.AddressableAssets;

namespace Telbenix.Client
{
    public class ClientSubSceneInfo : SubSceneInfo
    {
        public bool isFinished = false;
        public string nextSubSceneAddressablePath = string.Empty;
    }
}
