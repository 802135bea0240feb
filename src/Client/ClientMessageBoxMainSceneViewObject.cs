using System;
using System.Threading;
using Animancer;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using TMPro;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

namespace Telbenix.Client
{
    /// <summary>
    /// MainScene의 ClientMessageBoxMainSceneView 에 바인딩되어 있는 Unity 상 데이터 객체를 대신하는 MonoBehaviour
    /// </summary>
    public sealed class ClientMessageBoxMainSceneViewObject : ViewObjectBase
    {
        [OdinSerialize]
        private readonly TMP_Text _messageText;

        [OdinSerialize]
        private readonly OneButtonInfo _oneButtonInfo;

        [OdinSerialize]
        private readonly TwoButtonInfo _twoButtonInfo;

        [OdinSerialize]
        private readonly Button _closeBtn;

        private Action<Result>? _onResult;

        /// <summary>
        /// 팝업을 열고 닫힐 때 까지 대기 한다. 버튼이 하나 인경우 취소 없이 액션 결과만 반환한다.<br/>
        /// 기본은 Action 버튼하나에 CloseBtn 인데 버튼만 구성되어야 한다. 열어놓고 닫기만 하고 결과가 필요하지 않는 경우<br/>
        /// 닫히는 시점까지만 기다려도 된다: await ShowOneButton(message, actionText, null);
        /// </summary>
        /// <param name="message">메세지 내용</param>
        /// <param name="actionText">Action 버튼 text</param>
        /// <param name="onResult">결과 처리</param>
        /// <param name="cancellationToken"></param>
        public async UniTask ShowOneButton(string message, string actionText,
            Action<Result>? onResult,
            CancellationToken cancellationToken = default)
        {
            // A caller still waiting on an earlier message box is told CANCEL before its callback
            // is replaced, so every caller gets exactly one result even when a new box takes over.
            _onResult?.Invoke(Result.CANCEL);
            _onResult = null;

            _messageText.text = message;
            _oneButtonInfo.actionBtnText.text = actionText;
            // Only one button group is active at a time; the two-button layout turns the same
            // roots the other way round.
            _oneButtonInfo.root.SetActive(true);
            _twoButtonInfo.root.SetActive(false);
            // The callback is stored only after the old one has been settled and the texts are
            // set, so the CANCEL above never reaches the new caller.
            _onResult = onResult;
            await Show(cancellationToken);
        }

        /// <summary>
        /// 팝업을 열고 닫힐 때 까지 대기 한다. 버튼이 두개인 경우 취소 버튼, 액션 버튼의 결과를 반환한다.<br/>
        /// 이후 다른 작업을 처리와 팝업을 열고 대기하는 것을 async/await 형태로 처리 할 수 있기 때문에<br/>
        /// 팝업이 다른 작업을 방해하진 않는다.
        /// </summary>
        /// <param name="message">메세지 내용</param>
        /// <param name="cancelText">Cancel 버튼 text</param>
        /// <param name="actionText">Action 버튼 text</param>
        /// <param name="onResult">결과 처리</param>
        /// <param name="cancellationToken"></param>
        public async UniTask ShowTwoButton(string message, string cancelText, string actionText,
            Action<Result>? onResult,
            CancellationToken cancellationToken = default)
        {
            // Same handover as the one-button version: the previous waiter gets CANCEL first, then
            // its callback is dropped.
            _onResult?.Invoke(Result.CANCEL);
            _onResult = null;

            _messageText.text = message;
            _twoButtonInfo.cancelBtnText.text = cancelText;
            _twoButtonInfo.actionBtnText.text = actionText;
            _oneButtonInfo.root.SetActive(false);
            _twoButtonInfo.root.SetActive(true);
            _onResult = onResult;
            await Show(cancellationToken);
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            AddToFirstDisposable(Disposable.Create(() =>
            {
                _onResult = null;
            }));

            // Listeners are attached on SHOWING and removed on HIDING, so clicks during or after
            // the hide animation do not fire a second result.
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
            _oneButtonInfo.actionBtn.onClick.AddListener(OnActionBtnClicked);
            _twoButtonInfo.cancelBtn.onClick.AddListener(OnCancelBtnClicked);
            _twoButtonInfo.actionBtn.onClick.AddListener(OnActionBtnClicked);
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }

        private void OnHiding()
        {
            _oneButtonInfo.actionBtn.onClick.RemoveListener(OnActionBtnClicked);
            _twoButtonInfo.cancelBtn.onClick.RemoveListener(OnCancelBtnClicked);
            _twoButtonInfo.actionBtn.onClick.RemoveListener(OnActionBtnClicked);
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
            // Clearing here means a box hidden by other code reports nothing to its caller, and a
            // later Show cannot re-invoke a stale callback.
            _onResult = null;
        }

        private void OnCancelBtnClicked()
        {
            // The callback is captured before Hide, because the HIDING status clears _onResult
            // before the continuation runs.
            var onResult = _onResult;
            Hide()
                .ContinueWith(() =>
                {
                    // The result is delivered only after the hide finishes, so the caller can open
                    // another popup without overlapping this one.
                    onResult?.Invoke(Result.CANCEL);
                })
                .Forget();
        }

        private void OnActionBtnClicked()
        {
            var onResult = _onResult;
            Hide()
                .ContinueWith(() =>
                {
                    onResult?.Invoke(Result.ACTION);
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
        /// CLOSE is separate from CANCEL so callers can tell the corner close button apart from the
        /// cancel button.
        /// </summary>
        public enum Result
        {
            CANCEL,
            ACTION,
            CLOSE
        }

        public class OneButtonInfo
        {
            public GameObject root;

            public Button	  actionBtn;
            public TMP_Text   actionBtnText;
        }

        public class TwoButtonInfo
        {
            public GameObject root;

            public Button	  cancelBtn;
            public TMP_Text   cancelBtnText;

            public Button	 actionBtn;
            public TMP_Text  actionBtnText;
        }
    }
}
