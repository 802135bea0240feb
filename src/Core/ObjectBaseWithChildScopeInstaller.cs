using System;
using Telbenix.Utility;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// ObjectBase를 상속받고 ChildScope에서 의존성 주입 및 VContainer 라이프사이클을 사용하는 객체의 기본 클래스임.
    /// IChildScopeInstaller를 통해 ChildScope 컨테이너에 등록되고 VContainer의 IInitializable, IStartable, IDisposable을 지원함.
    /// Unity 기본 라이프사이클(Awake, Start, OnDestroy)은 비활성화되며 VContainer 라이프사이클로 대체됨.
    /// </summary>
    public abstract class ObjectBaseWithChildScopeInstaller : ObjectBase, IChildScopeInstaller, IInitializable, IStartable, IDisposable
    {
        #region 의존성 주입 함수들
        /// <summary>
        /// ChildScope에 이 컴포넌트를 등록함.
        /// </summary>
        /// <param name="childScopeContainerBuilder">ChildScope 컨테이너 빌더</param>
        public void InstallBindingsInChildScope(IContainerBuilder childScopeContainerBuilder)
        {
            // Registers this instance under its self type, base types and interfaces in the
            // ChildScope container.
            childScopeContainerBuilder.RegisterComponentWithBaseTypesAndSelfAndInterfaces(this);
        }
        #endregion

        #region VContainer 라이프사이클 함수들
        /// <summary>
        /// IInitializable.Initialize 구현: VContainer가 호출함.
        /// </summary>
        void IInitializable.Initialize()
        {
            // Initialization now comes from the ChildScope container instead of Awake, so it
            // happens only once that scope is built.
            InnerInitialize();
        }

        /// <summary>
        /// IStartable.Start 구현: VContainer가 호출함.
        /// </summary>
        void IStartable.Start()
        {
            InnerStart();
        }

        /// <summary>
        /// IDisposable.Dispose 구현: ChildScope 파괴 시 VContainer가 호출함.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Cleanup runs when the ChildScope container is disposed, or earlier when the object
            // is destroyed first (OnDestroy below). A second call does nothing.
            InnerDestroy();
        }
        #endregion

        #region Unity 라이프사이클 함수 제거
        // Unity 기본 라이프사이클 차단 (부모 클래스 가상 메서드 오버라이드)
        protected override void Awake() { }
        /// <summary>
        /// Empty overrides stop ObjectBase from running the inner steps a second time from Unity
        /// callbacks. Subclasses that override these again must not call base. OnDestroy still
        /// cleans up an object destroyed before its ChildScope container is disposed.
        /// </summary>
        protected override void Start() { }
        protected override void OnDestroy() { InnerDestroy(); }
        #endregion
    }
}
