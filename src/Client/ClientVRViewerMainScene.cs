/*
 * Main scene of the VR viewer. It points the main canvas at the view camera, covers the screen at
 * once with the transition view, and then checks the sub scene state at the end of every frame.
 * When nothing is loaded it loads the splash screen sub scene; when the loaded sub scene is
 * finished it unloads it and loads the path that sub scene chose. Because the splash and work sub
 * scenes each hand over to the other, this loop keeps switching between them until the token is
 * cancelled.
 */
#nullable enable

using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using VContainer;

namespace Telbenix.Client
{
    public sealed class ClientVRViewerMainScene : ClientMainSceneBase
    {
        private static readonly string NEXT_SCENE =
            "local/scenes/sub/vr_viewer_splash_screen_sub_scene.unity";

        [Inject]
        private readonly ClientViewCameraObject _clientViewCameraObject = null!;

        [Inject]
        private readonly ClientMainSceneViewService _clientMainSceneViewService =
            null!;

        [Inject]
        private readonly ClientSceneTransitionMainSceneViewObject
            _clientSceneTransitionMainSceneViewObject = null!;

        protected override async UniTask Sequence(
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                _clientMainSceneViewService.Canvas.worldCamera =
                    _clientViewCameraObject.CurrentCamera;

                // Shown immediately, so the screen is already covered when the first sub scene
                // starts; that sub scene later hides it.
                _clientSceneTransitionMainSceneViewObject.ShowImmediately();

                while (true)
                {
                    // Only reached at the start or after a failed load, since a finished sub scene
                    // is swapped straight for the next one.
                    if (_loadedSubSceneInfo == null)
                    {
                        await LoadSubScene(
                            NEXT_SCENE,
                            cancellationToken
                        );
                    }

                    else if (_loadedSubSceneInfo.isFinished)
                    {
                        // Read before UnloadSubScene, which sets _loadedSubSceneInfo to null.
                        var nextSubSceneAddressablePath =
                            _loadedSubSceneInfo.nextSubSceneAddressablePath;

                        await UnloadSubScene();

                        await LoadSubScene(
                            nextSubSceneAddressablePath,
                            cancellationToken
                        );
                    }

                    // Polling once per frame means a sub scene that has just finished is swapped
                    // on the next end of frame at the latest.
                    await UniTask.WaitForEndOfFrame(cancellationToken);
                }
            }
            catch (Exception exception)
            {
                // A cancellation ends the loop quietly; any other error is wrapped and rethrown.
                if (exception is not OperationCanceledException)
                {
                    throw new Exception(
                        "failed to sequence.\n" +
                        $"{exception}"
                    );
                }
            }
        }
    }
}
