/*
 * Splash screen sub scene. It shows the background, uncovers the screen by hiding the transition
 * view, shows the logo, and waits one second. Finish then throws into the catch, which covers the
 * screen again, drops the logo and background at once, and names the work sub scene as next, so
 * the main scene swaps scenes behind the cover. A cancellation during these steps ends the
 * sequence quietly without choosing a next scene.
 */
#nullable enable

using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using VContainer;

namespace Telbenix.Client
{
    public sealed class ClientVRViewerSplashScreenSubScene : ClientSubSceneBase
    {
        private static readonly string NEXT_SCENE =
            "local/scenes/sub/vr_viewer_work_sub_scene.unity";

        [Inject]
        private readonly ClientViewCameraObject _clientViewCameraObject = null!;

        [Inject]
        private readonly ClientSceneTransitionMainSceneViewObject
            _clientSceneTransitionMainSceneViewObject = null!;

        [Inject]
        private readonly ClientSplashScreenSubSceneViewService
            _clientSplashScreenSubSceneViewService = null!;

        [Inject]
        private readonly ClientBackgroundSplashScreenSubSceneViewObject
            _clientBackgroundSplashScreenSubSceneViewObject = null!;

        [Inject]
        private readonly ClientLogoSplashScreenSubSceneViewObject
            _clientLogoSplashScreenSubSceneViewObject = null!;

        public override async UniTask Sequence(
            CancellationToken cancellationToken = default
        )
        {
            // Either token ends the one-second wait; the source is disposed in finally on every
            // path.
            var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(
                _runCTS.Token,
                cancellationToken
            );

            try
            {
                _clientSplashScreenSubSceneViewService.Canvas.worldCamera =
                    _clientViewCameraObject.CurrentCamera;

                // The background goes up before the transition view is hidden, so it is already
                // there when the screen is uncovered.
                await _clientBackgroundSplashScreenSubSceneViewObject.Show();

                await _clientSceneTransitionMainSceneViewObject.Hide();

                await _clientLogoSplashScreenSubSceneViewObject.Show();

                // The logo stays on screen for one second before the hand-over starts.
                await UniTask.Delay(
                    TimeSpan.FromSeconds(1.0),
                        cancellationToken: linkedCTS.Token
                    );

                // Throws, so the closing steps run only in the catch below.
                Finish();
            }
            catch (SubSceneFinishedException)
            {
                // Awaited first, so the logo and background are removed only after the screen is
                // covered again.
                await _clientSceneTransitionMainSceneViewObject.Show();

                _clientLogoSplashScreenSubSceneViewObject.HideImmediately();
                _clientBackgroundSplashScreenSubSceneViewObject.HideImmediately();

                // Sets isFinished, which the main scene's loop then acts on.
                ChangeNextSubScene(NEXT_SCENE);
            }
            catch (Exception exception)
            {
                // Cancellation lands here and is swallowed, leaving the sub scene unfinished.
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
                linkedCTS.Dispose();
            }
        }
    }
}
