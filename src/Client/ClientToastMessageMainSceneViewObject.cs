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
    /// MainScene의 ClientToastMessageMainSceneView 에 바인딩되어 있는 Unity 상 데이터 객체를 대신하는 MonoBehaviour
    /// </summary>
    public sealed class ClientToastMessageMainSceneViewObject : ViewObjectBase
    {
        [OdinSerialize]
        private readonly TMP_Text _messageText;

        private CancellationTokenSource?   _showAndAutoHideCTS;
        private bool _isAutoHiding;

        /// <summary>
        /// ToastMessage를 보여주고 일정 시간을 기다리고 다시 숨긴다.<br/>
        /// UI 레이아웃에 따라 적당한 메세지 내용 길이가 달라진다.<br/>
        /// 레이아웃이 다른 경우 ViewObject를 다르게 만들어 주어야 한다.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="duration"></param>
        /// <param name="cancellationToken"></param>
        public async UniTask ShowAndAutoHide(string message, float duration = 2f,
            CancellationToken cancellationToken = default)
        {
            // A new toast cancels the one in progress, so only the latest message controls the
            // show, wait and hide sequence.
            _showAndAutoHideCTS?.Cancel();
            // Linked to the view's run token as well, so tearing down the view also stops a
            // pending wait.
            var currentShowAndAutoHideCTS = CancellationTokenSource.CreateLinkedTokenSource(_runCTS.Token, cancellationToken);
            _showAndAutoHideCTS = currentShowAndAutoHideCTS;

            try
            {
                // 메세지를 출력
                _messageText.text = message;

                // 보여줌
                await Show(_showAndAutoHideCTS.Token);

                // 일정 시간 대기
                await UniTask.Delay(TimeSpan.FromSeconds(duration), false, PlayerLoopTiming.Update, _showAndAutoHideCTS.Token);

                // 숨김 (its own hiding status must not cancel it; a newer toast still does)
                _isAutoHiding = true;
                var hiding = Hide(_showAndAutoHideCTS.Token);
                _isAutoHiding = false;
                await hiding;

                // 메세지 초기화
                _messageText.text = string.Empty;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Cancellation passes through untouched; any other failure is wrapped with
                // context.
                throw new Exception("failed to show and auto hide toast message\n" +
                                    $"[exception : {e}]");
            }
            finally
            {
                // Only clear the field if it still holds this call's source; a newer toast may
                // already have replaced it and must keep its own.
                if (_showAndAutoHideCTS == currentShowAndAutoHideCTS)
                {
                    _showAndAutoHideCTS = null;
                }

                currentShowAndAutoHideCTS.Dispose();
            }
        }
        
        protected override void OnInitialized()
        {
            base.OnInitialized();

            AddToFirstDisposable(Disposable.Create(() =>
            {
                _showAndAutoHideCTS?.Cancel();
                _showAndAutoHideCTS?.Dispose();
                _showAndAutoHideCTS = null;
            }));
            
            AddToFirstDisposable(CurrentVisualStatus.Subscribe(_status =>
            {
                // Any hide started from outside cancels the running auto-hide so it does not hide
                // again or clear the text later. The auto-hide's own hide goes on.
                if (_status == VisualStatus.HIDING && !_isAutoHiding)
                {
                    OnHiding();
                }
            }));
        }
        
        private void OnHiding()
        {
            _showAndAutoHideCTS?.Cancel();
        }
    }
}
