/*
 * Work sub scene of the VR viewer. It reads the saved data: in either connection mode, autoEnter
 * shows the lobby view and otherwise the title view. It then uncovers the screen by hiding the
 * transition view and waits, frame by frame, until something calls ChangeNextSubScene and so sets
 * isFinished on the shared info. Finish then throws into the catch, which covers the screen again,
 * hides both views at once, and sets the splash screen sub scene as next. Since that call writes
 * the next path once more, any path given earlier is replaced by NEXT_SCENE, and the main scene's
 * loop switches scenes behind the cover. A cancellation ends the sequence quietly.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Telbenix.Root;
using VContainer;

namespace Telbenix.Client
{
    public sealed class ClientVRViewerWorkSubScene : ClientSubSceneBase
    {
        private static readonly string NEXT_SCENE =
            "local/scenes/sub/vr_viewer_splash_screen_sub_scene.unity";

        [Inject]
        private readonly IRootSavedDataRepository _rootSavedDataRepository =
            null!;

        [Inject]
        private readonly ClientViewCameraObject _clientViewCameraObject = null!;

        [Inject]
        private readonly ClientSceneTransitionMainSceneViewObject _clientSceneTransitionMainSceneViewObject =
            null!;

        [Inject]
        private readonly ClientVRViewerWorkSubSceneViewService
            _clientVRViewerWorkSubSceneViewService = null!;

        [Inject]
        private readonly ClientTitleVRViewerWorkSubSceneViewObject
            _clientTitleVRViewerWorkSubSceneViewObject = null!;

        [Inject]
        private readonly ClientLobbyVRViewerWorkSubSceneViewObject
            _clientLobbyVRViewerWorkSubSceneViewObject = null!;

        public override async UniTask Sequence(
            CancellationToken cancellationToken = default)
        {
            var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(
                _runCTS.Token,
                cancellationToken
            );

            try
            {
                // The view camera becomes the canvas's world camera before anything is shown.
                _clientVRViewerWorkSubSceneViewService.Canvas.worldCamera =
                    _clientViewCameraObject.CurrentCamera;

                var savedData = _rootSavedDataRepository.GetSavedData();

                // Both branches run the same choice, so connectionMode does not change which view
                // appears.
                if (savedData.connectionMode ==
                    ConnectionMode.AccessTokenPanel
                   )
                {
                    if (savedData.autoEnter)
                    {
                        await _clientLobbyVRViewerWorkSubSceneViewObject.Show();
                    }
                    else
                    {
                        await _clientTitleVRViewerWorkSubSceneViewObject.Show();
                    }
                }

                else
                {
                    if (savedData.autoEnter)
                    {
                        await _clientLobbyVRViewerWorkSubSceneViewObject.Show();
                    }
                    else
                    {
                        await _clientTitleVRViewerWorkSubSceneViewObject.Show();
                    }
                }

                // The chosen view is shown before the transition view is hidden, so it is already
                // there when the screen is uncovered.
                await _clientSceneTransitionMainSceneViewObject.Hide();

                // Checks the flag once per frame and throws OperationCanceledException if either
                // linked token is cancelled.
                await UniTask.WaitUntil(
                    () => ClientSubSceneInfo.isFinished,
                    cancellationToken: linkedCTS.Token
                );

                // Throws, so the closing steps run only in the catch below.
                Finish();
            }
            catch (SubSceneFinishedException)
            {
                // Awaited first, so both views are removed only after the screen is covered again.
                await _clientSceneTransitionMainSceneViewObject.Show();

                // Both views are hidden, since either one may be on screen.
                _clientTitleVRViewerWorkSubSceneViewObject.HideImmediately();
                _clientLobbyVRViewerWorkSubSceneViewObject.HideImmediately();

                // isFinished is already true here, so the main scene can swap scenes from its next
                // frame check; the path is now the splash screen.
                ChangeNextSubScene(NEXT_SCENE);
            }
            catch (Exception exception)
            {
                // Cancellation lands here and is swallowed; any other error is wrapped and
                // rethrown.
                if (exception is not OperationCanceledException)
                {
                    throw new Exception(
                        "failed to sequence.\n" +
                        $"{exception}"
                    );
                }
            }
            finally
            {
                // Disposed on every exit path, after any closing steps in the catch blocks have
                // run.
                linkedCTS.Dispose();
            }
        }
    }
}
