using System;
using Telbenix.Utility;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// ObjectBase를 상속받고 SceneScope에서 의존성 주입과 VContainer 라이프사이클을 사용하는 객체의 기본 클래스임.
    /// ISceneScopeInstaller를 통해 SceneScope 컨테이너에 등록되고 VContainer의 IInitializable, IStartable, IDisposable을 지원함.
    /// </summary>
    public abstract class ObjectBaseWithSceneScopeInstaller : ObjectBase, ISceneScopeInstaller, IInitializable, IStartable, IDisposable
    {
        #region 의존성 주입 함수들
        /// <summary>
        /// SceneScope에 이 컴포넌트를 등록함.
        /// ISceneScopeInstaller를 구현하므로 SceneScope.Configure에서 수집됨.
        /// 등록 방식:
        /// - Self: 자기 자신의 타입
        /// - BaseTypes: 부모 클래스 타입들
        /// - Interfaces: 구현한 인터페이스들
        /// </summary>
        /// <param name="sceneScopeContainerBuilder">SceneScope 컨테이너 빌더</param>
        public virtual void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            // Registers this instance under its self type, base types and interfaces in the
            // SceneScope container.
            sceneScopeContainerBuilder.RegisterComponentWithBaseTypesAndSelfAndInterfaces(this);
        }
        #endregion

        #region VContainer 라이프사이클 함수들
        /// <summary>
        /// IInitializable.Initialize 구현: VContainer가 SceneScope 시작 시 호출함.
        /// Unity의 Awake가 아닌 VContainer의 초기화 단계에서 실행됨.
        /// </summary>
        void IInitializable.Initialize()
        {
            // Runs during the SceneScope container's initialization, not during Awake. Fields set
            // up here are unavailable to other components' Awake.
            InnerInitialize();
        }

        /// <summary>
        /// IStartable.Start 구현: VContainer가 SceneScope 시작 시 호출함.
        /// Unity의 Start가 아닌 VContainer의 시작 단계에서 실행됨.
        /// </summary>
        void IStartable.Start()
        {
            // Called after every Initialize in the scope has run.
            InnerStart();
        }

        /// <summary>
        /// IDisposable.Dispose 구현: SceneScope 파괴 시 VContainer가 호출함.
        /// Unity의 OnDestroy가 아닌 SceneScope 파괴 단계에서 실행됨.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Driven by the container's disposal. The AddTo registered in InnerInitialize still
            // disposes on object destruction.
            InnerDestroy();
        }
        #endregion

        #region Unity 라이프사이클 함수 제거
        // Unity 기본 라이프사이클 차단 (부모 클래스 가상 메서드 오버라이드)
        protected override void Awake() { }
        /// <summary>
        /// Empty overrides keep the inner steps from running twice. Derived overrides must not call
        /// base.
        /// </summary>
        protected override void Start() { }
        protected override void OnDestroy() { }
        #endregion
    }
}
