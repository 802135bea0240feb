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
    /// SceneScope에서 사용 가능한 의존성 주입을 지원하는 Scene 객체 기본 클래스임.
    /// VContainer(IInitializable, IStartable, IDisposable) 라이프사이클과 연동함.
    /// </summary>
    [RequireComponent(typeof(SceneScope))]
    public abstract class SceneBase : SerializedMonoBehaviour, ISceneScopeInstaller, IInitializable, IStartable, IDisposable
    {
        // 일반적으로 스크립트 실행 시점:
        // Awake -> OnEnable -> Start -> Update -> OnDestroy
        //
        // VContainer 기반으로 SceneScope에서 실행 되는 부분 -> VContainer 컨테이너에 등록됨.
        //
        // -  void ISceneScopeInstaller.InstallBindingsInSceneScope(IContainerBuilder);
        //      - 이 컴포넌트를 SceneScope 컨테이너에 등록함
        //
        // -  void IInitializable.Initialize();
        //      - 스크립트 초기화
        //          - OnInitialized();
        //
        // -  void IStartable.Start();
        //      - 스크립트 시작
        //          - OnStarted();
        //
        // -  void IDisposable.Dispose();
        //      - SceneScope 파괴 시 정리

        // 로직 처리들이 진행되는 공간 (이 SceneScope에 등록됨)
        private SafeCompositeDisposable _safeCompositeDisposable;
        /// <summary>
        /// Created in Initialize and cancelled and nulled in Dispose. Before Initialize or after
        /// Dispose it is null, so derived code must check for null before using Token.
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
            // Registers this instance under its own type, its base types and its interfaces, so it
            // can be resolved by any of them.
            sceneScopeContainerBuilder.RegisterComponentWithBaseTypesAndSelfAndInterfaces(this);
        }
        #endregion

        #region 라이프사이클 관련 이벤트 함수들

        /// <summary>
        /// IInitializable.Initialize 구현: SceneScope에 등록되어 초기화가 진행됨.
        /// 이 GameObject의 Destroy 시 바인딩 해제도 진행됨.
        /// </summary>
        void IInitializable.Initialize()
        {
            // The container is created before OnInitialized so the hook can add disposables
            // through the helpers.
            _safeCompositeDisposable = new SafeCompositeDisposable();
            // Also ties the container to this component's destruction, so cleanup still runs if
            // the GameObject is destroyed without the scope calling Dispose.
            _safeCompositeDisposable.AddTo(this);
            // A fresh source is created on each Initialize. Hooks started in OnInitialized can
            // take its token.
            _runCTS = new CancellationTokenSource();
            OnInitialized();
        }

        /// <summary>
        /// IStartable.Start 구현: SceneScope에 등록되어 시작이 진행됨.
        /// </summary>
        void IStartable.Start()
        {
            // VContainer calls this after all Initialize calls in the scope have run, so OnStarted
            // can rely on other registered objects being initialized.
            OnStarted();
        }

        /// <summary>
        /// IDisposable.Dispose 구현: SceneScope 파괴 시 호출됨.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Cancellation happens first, so pending async work observes it before the disposables
            // it depends on are released.
            _runCTS?.Cancel();
            _runCTS?.Dispose();
            _runCTS = null;
            // The field is nulled after disposal, so a second Dispose does nothing.
            _safeCompositeDisposable?.Dispose();
            _safeCompositeDisposable = null;
        }

        protected void AddToFirstDisposable(IDisposable disposable)
        {
            // Before Initialize or after Dispose, the container is null and the disposable is
            // silently not tracked.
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
        /// Scene 시작 타이밍(IStartable.Start) 에서 후킹 진행을 위한 부분임
        /// </summary>
        protected virtual void OnStarted() { }
        #endregion
    }
}
