using System;
using System.Threading;
using R3;
using Sirenix.OdinInspector;
using Telbenix.Utility;
using UnityEngine;

namespace Telbenix.Core
{
    /// <summary>
    /// 특정 스콥(VContainer 의존성 주입)과 의존성 없는 객체 기본 클래스임
    /// Unity MonoBehaviour 수명 주기(Awake/Start/OnDestroy) 및 초기화/시작 훅을 제공함.
    /// </summary>
    public abstract class ObjectBase : SerializedMonoBehaviour
    {
        /// <summary>
        /// 이 객체 내부 변수에 저장되는 IDisposable 리소스를 관리하기 위한 SafeCompositeDisposable임.
        /// 객체 파괴 시 모두 정리됨.
        /// </summary>
        private SafeCompositeDisposable _safeCompositeDisposable;

        /// <summary>
        /// 이 개체의 비동기 메서드에서 사용되는 취소 토큰 소스임.
        /// </summary>
        protected CancellationTokenSource _runCTS;

        #region 라이프사이클 관련 이벤트 함수들

        /// <summary>
        /// 객체 초기화 과정(Unity의 Awake)에서 호출됨.
        /// </summary>
        protected void InnerInitialize()
        {
            // This container and the token source exist only between InnerInitialize and
            // InnerDestroy. The helpers ignore additions outside that window.
            _safeCompositeDisposable = new SafeCompositeDisposable();
            // Also disposes with the component's destruction, as a fallback if InnerDestroy is not
            // reached.
            _safeCompositeDisposable.AddTo(this);
            _runCTS = new CancellationTokenSource();
            // The hook runs last, so _runCTS and the disposable helpers are already usable inside
            // it.
            OnInitialized();
        }

        /// <summary>
        /// 객체 시작 시 호출됨.
        /// </summary>
        protected void InnerStart()
        {
            // No state is set up here. Start-time work belongs in OnStarted.
            OnStarted();
        }

        /// <summary>
        /// 객체가 파괴될 때 호출됨.
        /// </summary>
        protected void InnerDestroy()
        {
            // Cancels before disposing, so async work sees cancellation while its resources still
            // exist.
            _runCTS?.Cancel();
            _runCTS?.Dispose();
            _runCTS = null;
            _safeCompositeDisposable?.Dispose();
            // Nulling makes a repeated call harmless and turns later helper calls into no-ops.
            _safeCompositeDisposable = null;
        }
        #endregion

        #region Disposable 추가 관련 Helper 함수들
        /// <summary>
        /// 파괴되는 시점에서 Dispose되고 파괴되는 컨테이너에 가장 우선으로 추가됨.
        /// </summary>
        /// <param name="disposable">추가될 IDisposable</param>
        protected void AddToFirstDisposable(IDisposable disposable)
        {
            // A no-op when called before InnerInitialize or after InnerDestroy.
            _safeCompositeDisposable?.AddFirst(disposable);
        }

        /// <summary>
        /// 파괴되는 시점에서 Dispose되고 파괴되는 컨테이너의 가장 끝부분 부터 추가됨.
        /// </summary>
        /// <param name="disposable">추가될 IDisposable</param>
        protected void AddToLastDisposable(IDisposable disposable)
        {
            // Same window rule as AddToFirstDisposable.
            _safeCompositeDisposable?.AddLast(disposable);
        }
        #endregion

        #region Hooks
        /// <summary>
        /// 초기화 후 상속받은 클래스에서 override되어 로직 처리됨.
        /// </summary>
        protected virtual void OnInitialized() { }

        /// <summary>
        /// 시작 후 상속받은 클래스에서 override되어 로직 처리됨.
        /// </summary>
        protected virtual void OnStarted() { }
        #endregion

        #region Unity 라이프사이클 관련 이벤트 함수들
        /// <summary>
        /// Subclasses overriding Awake, Start or OnDestroy must call base; otherwise the matching
        /// inner step is skipped.
        /// </summary>
        protected virtual void Awake()
        {
            InnerInitialize();
        }

        protected virtual void Start()
        {
            InnerStart();
        }

        /// <summary>
        /// Ties cleanup to Unity destruction for objects not driven by a container.
        /// </summary>
        protected virtual void OnDestroy()
        {
            InnerDestroy();
        }
        #endregion
    }
}
