using System;
using System.Threading;
using R3;
using Sirenix.OdinInspector;
using Telbenix.Utility;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// 서비스 클래스의 기본 구현체임.
    /// SceneScope에서 DI(의존성 주입)로 제공되며, VContainer의 초기화(IInitializable), 
    /// 시작(IStartable), 해제(IDisposable)에서 라이프사이클을 관리하는 기본 개체를 제공함.
    /// </summary>
    public abstract class ServiceBase : SerializedMonoBehaviour, ISceneScopeInstaller, IInitializable, IStartable, IDisposable
    {
        // 이 로직 처리들이 진행되는 공간
        private SafeCompositeDisposable _safeCompositeDisposable;
        /// <summary>
        /// Valid only between Initialize and Dispose. Derived services that read Token outside that
        /// window hit a null reference.
        /// </summary>
        protected CancellationTokenSource _runCTS;

        #region 의존성 주입 함수들

        /// <summary>
        /// SceneScope에 이 컴포넌트를 바인드(등록)하도록 지시함.
        /// RegisterComponentWithBaseTypesAndSelfAndInterfaces 확장 메서드로 <아래 타입들>
        /// 모두로 바인드됨.
        /// - 일반 타입 : 타입 자신의 타입으로 바인드 가능
        /// - 인터페이스 : 자신의 인터페이스로 바인드 가능
        /// </summary>
        /// <param name="sceneScopeContainerBuilder">컨테이너 설정을 위한 빌더 객체</param>
        public virtual void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            // Registers this instance under its self type, base types and interfaces, so a derived
            // service can be resolved by its abstract base type.
            sceneScopeContainerBuilder.RegisterComponentWithBaseTypesAndSelfAndInterfaces(this);
        }
        #endregion

        #region 라이프사이클 관련 이벤트 함수들

        /// <summary>
        /// IInitializable.Initialize 구현: VContainer가 SceneScope 시작 시 호출함.
        /// 이 GameObject 파괴 시 바인딩 해제도 진행함.
        /// </summary>
        void IInitializable.Initialize()
        {
            // The container exists before OnInitialized, so subclasses such as ProtocolServiceBase
            // can register cleanup inside the hook.
            _safeCompositeDisposable = new SafeCompositeDisposable();
            // Also disposes when the GameObject is destroyed, in case the container's Dispose is
            // not reached.
            _safeCompositeDisposable.AddTo(this);
            _runCTS = new CancellationTokenSource();
            // Last step, so _runCTS is already usable by the subclass hook.
            OnInitialized();
        }

        /// <summary>
        /// IStartable.Start 구현: VContainer가 SceneScope 시작 시 호출함.
        /// </summary>
        void IStartable.Start()
        {
            // Runs after every Initialize in the scope has completed.
            OnStarted();
        }

        /// <summary>
        /// IDisposable.Dispose 구현: SceneScope 파괴 시 VContainer가 호출함.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Cancels first so that async work such as patching or serialization stops before the
            // registered resources are disposed.
            _runCTS?.Cancel();
            _runCTS?.Dispose();
            _runCTS = null;
            _safeCompositeDisposable?.Dispose();
            // Nulling makes Dispose idempotent and turns the add helpers into no-ops afterwards.
            _safeCompositeDisposable = null;
        }
        #endregion

        #region Disposable 추가 Helper 함수들
        protected void AddToFirstDisposable(IDisposable disposable)
        {
            // Ignored before Initialize or after Dispose.
            _safeCompositeDisposable?.AddFirst(disposable);
        }

        protected void AddToLastDisposable(IDisposable disposable)
        {
            _safeCompositeDisposable?.AddLast(disposable);
        }
        #endregion

        #region Hooks
        /// <summary>
        /// 초기화 타이밍(IInitializable.Initialize) 에서 후킹 진행을 위한 부분임
        /// </summary>
        protected virtual void OnInitialized() { }

        /// <summary>
        /// 시작 타이밍(IStartable.Start) 에서 후킹 진행을 위한 부분임
        /// </summary>
        protected virtual void OnStarted() { }
        #endregion
    }
}
