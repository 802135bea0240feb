/*
 * Base for a sub scene that a ClientMainSceneBase has loaded. While its scope is built, it takes
 * out the ClientSubSceneInfo that the main scene registered for this Scene, keeps it, and binds it
 * into the container; OnStarted then runs the subclass's Sequence. The sequence ends through
 * Finish, which throws SubSceneFinishedException into its own catch, and ChangeNextSubScene writes
 * isFinished and the next path into the shared info that the main scene's loop polls.
 */
#nullable enable

using System.Threading;
using Cysharp.Threading.Tasks;
using Telbenix.Core;
using Telbenix.Utility;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Client
{
    public abstract class ClientSubSceneBase : SceneBase
    {
        private ClientSubSceneInfo? _clientSubSceneInfo = null;

        /// <summary>
        /// Stays null, despite the non-null type, when nothing was registered for this scene.
        /// </summary>
        public ClientSubSceneInfo ClientSubSceneInfo => _clientSubSceneInfo!;

        #region Game

        public abstract UniTask Sequence(
            CancellationToken cancellationToken = default
        );

        #endregion

        #region SceneBase

        public override void InstallBindingsInSceneScope(
            IContainerBuilder sceneScopeContainerBuilder
        )
        {
            base.InstallBindingsInSceneScope(sceneScopeContainerBuilder);

            // Takes the data out of the installer, so each registration can be consumed only once.
            if (ClientSubSceneDataInstaller.UnregisterInstallData(
                    gameObject.scene,
                    out var subSceneInfo
                ))
            {
                _clientSubSceneInfo = subSceneInfo;

                sceneScopeContainerBuilder.RegisterInstanceWithBaseTypesAndSelfAndInterfaces(
                    subSceneInfo
                );
            }
        }

        protected override void OnStarted()
        {
            base.OnStarted();

            Sequence(_runCTS.Token).Forget();
        }

        #endregion

        /// <summary>
        /// Never returns; the exception only unwinds the sequence's own try.
        /// </summary>
        public void Finish() =>
            throw new SubSceneFinishedException();

        public void ChangeNextSubScene(
            string nextSubSceneAddressablePath
        )
        {
            // Throws NullReferenceException if no info was received, so this needs the scene to
            // have been loaded through LoadSubScene.
            _clientSubSceneInfo!.isFinished = true;
            _clientSubSceneInfo!.nextSubSceneAddressablePath = nextSubSceneAddressablePath;
        }
    }
}
