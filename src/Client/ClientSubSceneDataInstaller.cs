/*
 * Passes ClientSubSceneInfo from one caller to another, keyed by Scene, through a static
 * dictionary. One side registers data for a scene, and the other takes it out once with
 * UnregisterInstallData. Start hooks SceneManager.sceneUnloaded so that entries for scenes that
 * unload unclaimed are dropped. Stop clears every entry and removes the hook.
 */
using System.Collections.Generic;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Telbenix.Client
{
    public static class ClientSubSceneDataInstaller
    {
        private static readonly Dictionary<Scene, ClientSubSceneInfo> _sceneToClientSubSceneInfo = new();

        public static void Start()
        {
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        public static void Stop()
        {
            _sceneToClientSubSceneInfo.Clear();

            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        public static void RegisterInstallData(Scene scene, ClientSubSceneInfo clientSubSceneInfo)
        {
            // Registering the same scene again replaces the earlier data.
            _sceneToClientSubSceneInfo[scene] = clientSubSceneInfo;
        }

        /// <summary>
        /// Removes the entry when found, so a second call for the same scene returns false with
        /// clientSubSceneInfo set to null.
        /// </summary>
        public static bool UnregisterInstallData(Scene scene, out ClientSubSceneInfo clientSubSceneInfo)
        {
            if (_sceneToClientSubSceneInfo.TryGetValue(scene, out clientSubSceneInfo))
            {
                _sceneToClientSubSceneInfo.Remove(scene);
                return true;
            }

            return false;
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            _sceneToClientSubSceneInfo.Remove(scene);
        }
    }
}
