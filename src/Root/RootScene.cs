/*
 * Applies frame-rate and vsync settings from VRViewerConfig, then loads the viewer's main scene
 * additively through Addressables under this scene's scope. Initialization starts
 * SceneScopeHierarchyManager and schedules its Stop as the last disposal. Start schedules
 * unloading of the loaded scenes as the first disposal and launches the load sequence without
 * awaiting it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using Telbenix.Core;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using VContainer;

namespace Telbenix.Root
{
    /// <summary>
    /// Root.Messagingのシーン
    /// </summary>
    public sealed class RootScene : SceneBase
    {
        #region SerializeFields

        /// <summary>
        /// ビューワー設定
        /// </summary>
        [OdinSerialize] readonly VRViewerConfig _config;

        #endregion

        #region Field

        /// <summary>
        /// シーンスコープ
        /// </summary>
        [Inject] readonly SceneScope _sceneScope;

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RootScene() { }

        #endregion

        #region Callback

        /// <summary>
        /// シーン内依存性注入用コンテナー登録時コールバック
        /// </summary>
        /// <param name="sceneScopeContainerBuilder"></param>
        public override void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            base.InstallBindingsInSceneScope(sceneScopeContainerBuilder);

            // Registers the config so it can be injected by its own type or by any of its base
            // types or interfaces.
            sceneScopeContainerBuilder.RegisterInstanceWithBaseTypesAndSelfAndInterfaces(_config);
        }

        #endregion

        #region Method

        /// <summary>
        /// シーンを開始する
        /// </summary>
        async UniTask Sequence()
        {
            // Unity ignores targetFrameRate on most platforms while vSyncCount is non-zero.
            Application.targetFrameRate = _config.targetFrameRate;
            QualitySettings.vSyncCount = _config.vSyncCount;

            await LoadScene();
        }

        /// <summary>
        /// シーンを読み込む
        /// </summary>
        async UniTask LoadScene()
        {
            AsyncOperationHandle<SceneInstance> handle = default;

            try
            {
                // activateOnLoad false keeps the scene inactive until its parent scope is
                // registered below, and Additive keeps this root scene loaded.
                handle = Addressables.LoadSceneAsync(VR_VIEWER_MAIN_SCENE_NAME, new LoadSceneParameters(LoadSceneMode.Additive), activateOnLoad: false,
                                                     priority: 100);

                var sceneInstance = await handle.ToUniTask(cancellationToken: _runCTS.Token);

                // This must run before ActivateAsync, so the new scene's scope finds _sceneScope
                // as its parent when it is built.
                SceneScopeHierarchyManager.RegisterParentScope(sceneInstance.Scene, _sceneScope);

                await sceneInstance.ActivateAsync().ToUniTask(cancellationToken: _runCTS.Token);

                // Only fully activated scenes are recorded for UnloadScene; a failed load is
                // released in the catch instead.
                _loadedSceneInstances.Add(sceneInstance);
            }
            catch (Exception e)
            {
                // The handle stays default, and so invalid, if LoadSceneAsync itself threw, and in
                // that case the unload is skipped.
                if (handle.IsValid() is true) await Addressables.UnloadSceneAsync(handle, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);

                await Resources.UnloadUnusedAssets();

                // 呼出元から例外情報が見えるように再スローする
                if (e is not OperationCanceledException) throw new Exception($"failed to load scene.\n[main scene name : {VR_VIEWER_MAIN_SCENE_NAME}]", e);

                // Cancellations are rethrown unchanged, so callers can still tell them apart from
                // load failures.
                throw;
            }
        }

        /// <summary>
        /// シーンを解放する
        /// </summary>
        async UniTask UnloadScene()
        {
            // Each scene is unloaded even if an earlier one fails. Failures are collected and
            // thrown together after the list is cleared and unused assets are released.
            List<Exception> exceptions = new();

            foreach (var instance in _loadedSceneInstances)
            {
                try
                {
                    await Addressables.UnloadSceneAsync(instance, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);
                }
                catch (Exception e) { exceptions.Add(new Exception($"failed to unload scene.\n[scene name : {instance.Scene.name}]", e)); }
            }

            _loadedSceneInstances.Clear();

            await Resources.UnloadUnusedAssets();

            if (exceptions.Count > 0) throw new AggregateException("failed to unload scene.", exceptions);
        }

        #endregion

        #region LifecycleMethod

        /// <summary>
        /// シーン初期化時コールバック
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Started before any scene loads, so every loaded scene's scope finds the parent
            // registered for it; stopped last when this scene is disposed.
            SceneScopeHierarchyManager.Start();
            AddToLastDisposable(Disposable.Create(SceneScopeHierarchyManager.Stop));
        }

        /// <summary>
        /// シーン開始時コールバック
        /// </summary>
        protected override void OnStarted()
        {
            base.OnStarted();

            // Added first, so the scenes are unloaded before the other disposables, including the
            // Stop from OnInitialized, which runs last. The unload is started without being
            // awaited.
            AddToFirstDisposable(Disposable.Create(() => { UnloadScene().Forget(); }));

            // Fire-and-forget: OnStarted returns before the main scene has loaded.
            Sequence().Forget();
        }

        #endregion

        #region Field

        /// <summary>
        /// ビューワーのメインシーン名(アドレッサブル名)
        /// </summary>
        readonly string VR_VIEWER_MAIN_SCENE_NAME = "local/scenes/main/vr_viewer_main_scene.unity";

        /// <summary>
        /// 読み込んだシーンのインスタンスのリスト
        /// </summary>
        readonly List<SceneInstance> _loadedSceneInstances = new();

        #endregion
    }
}
