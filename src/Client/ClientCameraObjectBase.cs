/*
 * Gives subclasses the Camera on their own GameObject; RequireComponent makes Unity add one, and
 * CurrentCamera looks it up once and then caches it.
 */
#nullable enable

using Telbenix.Core;
using UnityEngine;

namespace Telbenix.Client
{
    [RequireComponent(typeof(Camera))]
    public abstract class ClientCameraObjectBase : ObjectBaseWithSceneScopeInstaller
    {
        private Camera _camera = null!;

        public Camera CurrentCamera
        {
            get
            {
                // Unity's == also treats a destroyed Camera as null, so the lookup runs again.
                if (_camera == null)
                {
                    _camera = GetComponent<Camera>();
                }

                return _camera!;
            }
        }
    }
}
