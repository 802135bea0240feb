/*
 * Runs a quit confirmation popup. Its three buttons are wired only while the view is showing, and
 * each click hides the view. The quit button also calls SafeQuit.
 */
using Animancer;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Telbenix.Core;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Telbenix.Client
{
    /// <summary>
    /// MainScene의 ClientQuitMainSceneView 에 바인딩되어 있는 Unity 상 데이터 객체를 대신하는 MonoBehaviour
    /// </summary>
    public sealed class ClientQuitMainSceneViewObject : ViewObjectBase
    {
        [OdinSerialize]
        private readonly Button _cancelBtn;

        [OdinSerialize]
        private readonly Button _quitBtn;

        [OdinSerialize]
        private readonly Button _closeBtn;

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Listeners are added on SHOWING and removed on HIDING, so a button responds only
            // while the popup is up and a repeated show does not stack duplicate handlers.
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
            _quitBtn.onClick.AddListener(OnQuitBtnClicked);
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }

        private void OnHiding()
        {
            _cancelBtn.onClick.RemoveListener(OnCancelBtnClicked);
            _quitBtn.onClick.RemoveListener(OnQuitBtnClicked);
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
        }

        private void OnQuitBtnClicked()
        {
            // The hide is not awaited, so SafeQuit is called at once rather than after the hide
            // finishes.
            Hide().Forget();
            ApplicationExtensions.SafeQuit();
        }

        private void OnCancelBtnClicked()
        {
            Hide().Forget();
        }

        /// <summary>
        /// Cancel and close both only hide the popup; neither has a result to report.
        /// </summary>
        private void OnCloseBtnClicked()
        {
            Hide().Forget();
        }
    }
}
