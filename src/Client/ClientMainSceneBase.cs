/*
 * Runs a main scene that tracks one additively loaded Addressables sub scene, while a subclass's
 * Sequence decides which sub scene to load and when. LoadSubScene loads the scene without
 * activating it, ties it to this scene's SceneScope and registers a fresh ClientSubSceneInfo for
 * it with ClientSubSceneDataInstaller, and only then activates it; UnloadSubScene releases it
 * again. _loadedSubSceneInfo is the state shared with the sub scene: null means nothing is loaded,
 * and the sub scene marks it finished and names the next path. On dispose the sub scene is
 * unloaded first and the installer is stopped last.
 */
#nullable enable

using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Client
{
    /// <summary>
    /// ClientSubSceneBase.Finish throws this so that a sub scene's Sequence jumps straight to its
    /// catch block for this type and runs its closing steps there.
    /// </summary>
    public class SubSceneFinishedException : Exception
    {
        public SubSceneFinishedException()
            : base("sub scene finished exception")
        {
        }
    }

    public abstract class ClientMainSceneBase : SceneBase
    {
        /// <summary>
        /// Passed to SceneScopeHierarchyManager as the parent scope of each sub scene that this
        /// scene loads.
        /// </summary>
        [Inject]
        protected readonly SceneScope _currentSceneScope = null!;

        /// <summary>
        /// Null whenever no sub scene is loaded: it starts null, and both UnloadSubScene and a
        /// failed load set it back to null.
        /// </summary>
        protected ClientSubSceneInfo? _loadedSubSceneInfo = null;

        /// <summary>
        /// Started once from OnStarted with _runCTS.Token, so that token ending is how a subclass
        /// loop is stopped.
        /// </summary>
        protected abstract UniTask Sequence(CancellationToken cancellationToken = default);

        protected async UniTask LoadSubScene(
            string subSceneAddressablePath,
            CancellationToken cancellationToken = default
        )
        {
            // Starts as the default handle so that, if LoadSceneAsync itself throws, the catch
            // sees IsValid() as false and skips the unload.
            var loadingSceneOperationHandle =
                default(AsyncOperationHandle<SceneInstance>);

            // 読み込み中にCancellationTokenが発火されたら、ハンドルは解放しなければならないので、catchして解放処理
            try
            {
                // Loads additively alongside this scene with activateOnLoad set to false, so the
                // sub scene's objects stay inactive until ActivateAsync below; priority is 100.
                loadingSceneOperationHandle = Addressables.LoadSceneAsync(
                    subSceneAddressablePath,
                    new LoadSceneParameters(LoadSceneMode.Additive),
                    SceneReleaseMode.ReleaseSceneWhenSceneUnloaded,
                    false,
                    100
                );
                var sceneInstance =
                    await loadingSceneOperationHandle.ToUniTask(
                        cancellationToken: cancellationToken
                    );

                // Done before activation, while the sub scene's objects are still inactive.
                SceneScopeHierarchyManager.RegisterParentScope(
                    sceneInstance.Scene,
                    _currentSceneScope
                );

                // A new sub scene always starts unfinished with an empty next path; the sub scene
                // fills both in later through ChangeNextSubScene.
                _loadedSubSceneInfo = new ClientSubSceneInfo
                {
                    currentSubSceneAddressablePath = subSceneAddressablePath,
                    sceneInstance = sceneInstance,
                    isFinished = false,
                    nextSubSceneAddressablePath = string.Empty,
                };

                // The data is keyed by the sub scene's Scene, which
                // ClientSubSceneBase.InstallBindingsInSceneScope uses to take it back out, so this
                // step has to come before ActivateAsync.
                ClientSubSceneDataInstaller.RegisterInstallData(
                    sceneInstance.Scene,
                    _loadedSubSceneInfo
                );

                await sceneInstance.ActivateAsync().
                    ToUniTask(cancellationToken: cancellationToken);
            }
            catch (Exception exception)
            {
                // Releases a scene that was partly loaded or loaded but not activated, whether the
                // load failed or was cancelled.
                if (loadingSceneOperationHandle.IsValid())
                {
                    // The scene goes here, so a later UnloadSubScene must not unload it again.
                    _loadedSubSceneInfo = null;
                    await Addressables.UnloadSceneAsync(
                        loadingSceneOperationHandle,
                        UnloadSceneOptions.UnloadAllEmbeddedSceneObjects,
                        autoReleaseHandle: true
                    );
                    await Resources.UnloadUnusedAssets();
                }

                // Any other error is wrapped with the addressable path, so the message shows which
                // sub scene failed to load.
                if (exception is not OperationCanceledException)
                {
                    throw new Exception(
                        $"failed to load scene.\n" +
                        $"[sub scene addressable path : {subSceneAddressablePath}]" +
                        $"{exception}"
                    );
                }

                // A cancellation is rethrown unchanged so that callers can still tell it apart
                // from a failure.
                throw;
            }
        }

        protected async UniTask UnloadSubScene()
        {
            // Does nothing when no sub scene is loaded, so calling it twice is harmless.
            if (_loadedSubSceneInfo != null)
            {
                var subSceneInfo = _loadedSubSceneInfo;

                // Cleared before the first await, so a second call made while this unload is still
                // in progress finds null and does not unload the scene again.
                _loadedSubSceneInfo = null;

                await Addressables.UnloadSceneAsync(
                    subSceneInfo.sceneInstance,
                    UnloadSceneOptions.UnloadAllEmbeddedSceneObjects,
                    autoReleaseHandle: true
                );

                await Resources.UnloadUnusedAssets();
            }
        }

        #region SceneBase

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Sub scene info is handed to the sub scenes through ClientSubSceneDataInstaller, so it
            // runs for as long as this scene does and stops last on dispose.
            ClientSubSceneDataInstaller.Start();
            AddToLastDisposable(Disposable.Create(ClientSubSceneDataInstaller.Stop));
        }

        protected override void OnStarted()
        {
            base.OnStarted();

            // Registered as a first disposable, so the sub scene is unloaded before the installer
            // is stopped; the unload runs fire-and-forget because Dispose cannot await.
            AddToFirstDisposable(
                Disposable.Create(
                    () => UnloadSubScene().Forget()
                )
            );

            // Fire-and-forget: the sequence keeps running on its own until _runCTS is cancelled.
            Sequence(_runCTS.Token).Forget();
        }

        #endregion
    }
}
