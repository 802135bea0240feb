/*
 * Registers the Root repositories in the scene container and, once started, applies the theme
 * stored in saved data to the UI theme object.
 */
using Sirenix.Serialization;
using Telbenix.Core;
using UIThemes;
using VContainer;

namespace Telbenix.Root
{
    /// <summary>
    /// リポジトリサービス(Root.Messaging)
    /// </summary>
    public sealed class RootRepositoryService : RepositoryServiceBase
    {
        #region SerializeFields

        /// <summary>
        /// テーマ管理オブジェクト
        /// </summary>
        [OdinSerialize] readonly UIThemes.Theme _theme;

        #endregion

        #region Field

        /// <summary>
        /// 保存データリポジトリ
        /// </summary>
        [Inject] readonly IRootSavedDataRepository _rootSavedDataRepository;

        #endregion

        #region Callback

        /// <summary>
        /// シーン内依存性注入コンテナー登録用コールバック
        /// </summary>
        /// <param name="sceneScopeContainerBuilder">シーン内依存性注入用コンテナービルダー</param>
        public override void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            // Base registrations come first. The three repositories below are singletons within
            // this container, so the salt repository injected into RootSavedDataRepository is the
            // same instance registered here.
            base.InstallBindingsInSceneScope(sceneScopeContainerBuilder);

            sceneScopeContainerBuilder.Register<IRootSaltRepository, RootSaltFileRepository>(Lifetime.Singleton);
            sceneScopeContainerBuilder.Register<IRootSavedDataRepository, RootSavedDataRepository>(Lifetime.Singleton);
            sceneScopeContainerBuilder.Register<IRootConnectedServerRepository, RootConnectedServerRepository>(Lifetime.Singleton);
        }

        #endregion

        #region Method

        /// <summary>
        /// テーマを設定する
        /// </summary>
        /// <param name="theme">設定テーマ</param>
        public void SetTheme(Telbenix.Root.Theme theme)
        {
            // The enum member's name is used as the variation name, so each Theme value is looked
            // up on _theme by that name.
            _theme.SetActiveVariation(theme.ToString());
        }

        #endregion

        #region LifecycleMethod

        /// <summary>
        /// 開始時コールバック
        /// </summary>
        protected override void OnStarted()
        {
            base.OnStarted();

            // GetSavedData loads or creates the saved data, so on a first run the theme is the
            // default Theme value.
            SetTheme(_rootSavedDataRepository.GetSavedData().theme);
        }

        #endregion
    }
}
