/*
 * Shows a popup offering cancel, log out, quit and close, and reports the pressed button to a
 * callback supplied by the caller once the popup has finished hiding. Show stores the callback.
 * The buttons are wired while the view status is SHOWING and unwired on HIDING. Each click
 * captures the callback before hiding, because the HIDING handler clears the field. This view only
 * reports the choice; acting on log out or quit is left to the callback.
 */
using System;
using System.Threading;
using Animancer;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Telbenix.Core;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

namespace Telbenix.Client
{
    /// <summary>
    /// MainScene의 ClientQuitOrLogOutMainSceneView 에 바인딩되어 있는 Unity 상 데이터 객체를 대신하는 MonoBehaviour
    /// </summary>
    public sealed class ClientQuitOrLogOutMainSceneViewObject : ViewObjectBase
    {
        [OdinSerialize]
        private readonly Button _cancelBtn;

        [OdinSerialize]
        private readonly Button _logOutBtn;

        [OdinSerialize]
        private readonly Button _quitBtn;

        [OdinSerialize]
        private readonly Button _closeBtn;

        private Action<Result>? _onResult;

        /// <summary>
        /// 팝업을 열고 닫힐 때 까지 대기 한다. 취소, 로그아웃, 종료, 닫기 버튼의 결과를 반환한다.<br/>
        /// 이후 다른 작업을 처리와 팝업을 열고 대기하는 것을 async/await 형태로 처리 할 수 있기 때문에<br/>
        /// 팝업이 다른 작업을 방해하진 않는다.
        /// </summary>
        /// <param name="onResult">결과 처리</param>
        /// <param name="cancellationToken"></param>
        public async UniTask Show(Action<Result>? onResult,
            CancellationToken cancellationToken = default)
        {
            // The callback is set before the base Show runs, so it is already in place when the
            // SHOWING status wires the buttons.
            _onResult = onResult;
            await Show(cancellationToken);
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Dropping the callback on teardown keeps a disposed view from holding a reference to
            // the caller's delegate.
            AddToFirstDisposable(Disposable.Create(() =>
            {
                _onResult = null;
            }));

            AddToFirstDisposable(CurrentVisualStatus.Subscribe(_status =>
            {
                switch (_status)
                {
                    case VisualStatus.SHOWING:
                        OnShowing();
                        break;
                    case VisualStatus.HIDING:
                        OnHiding();
                        break;
                }
            }));
        }

        private void OnShowing()
        {
            _cancelBtn.onClick.AddListener(OnCancelBtnClicked);
            _logOutBtn.onClick.AddListener(OnLogOutBtnClicked);
            _quitBtn.onClick.AddListener(OnQuitBtnClicked);
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }

        private void OnHiding()
        {
            _cancelBtn.onClick.RemoveListener(OnCancelBtnClicked);
            _logOutBtn.onClick.RemoveListener(OnLogOutBtnClicked);
            _quitBtn.onClick.RemoveListener(OnQuitBtnClicked);
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
            // Clearing here means a later Show with a null callback cannot report to an earlier
            // caller.
            _onResult = null;
        }

        private void OnLogOutBtnClicked()
        {
            // Copied to a local first because the field is nulled once the status reaches HIDING,
            // so the continuation uses this copy to still deliver LOG_OUT after Hide completes.
            var onResult = _onResult;
            Hide()
                .ContinueWith(() =>
                {
                    onResult?.Invoke(Result.LOG_OUT);
                })
                .Forget();
        }

        private void OnQuitBtnClicked()
        {
            var onResult = _onResult;
            Hide()
                .ContinueWith(() =>
                {
                    onResult?.Invoke(Result.QUIT);
                })
                .Forget();
        }

        private void OnCancelBtnClicked()
        {
            var onResult = _onResult;
            Hide()
                .ContinueWith(() =>
                {
                    onResult?.Invoke(Result.CANCEL);
                })
                .Forget();
        }

        private void OnCloseBtnClicked()
        {
            var onResult = _onResult;
            Hide()
                .ContinueWith(() =>
                {
                    onResult?.Invoke(Result.CLOSE);
                })
                .Forget();
        }

        /// <summary>
        /// Underlying values follow declaration order (CANCEL 0, QUIT 1, LOG_OUT 2, CLOSE 3), not
        /// the order in which the buttons are wired.
        /// </summary>
        public enum Result
        {
            CANCEL,
            QUIT,
            LOG_OUT,
            CLOSE
        }
    }
}
