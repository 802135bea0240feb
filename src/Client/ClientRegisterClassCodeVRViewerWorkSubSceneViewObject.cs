/*
 * Shows a panel where the user types a class code, posts it as JSON to the backend's
 * GetAppAccessInfo endpoint, and on success stores the trimmed code in the saved root data and
 * reports the returned host and port through a caller-supplied callback. Show stores the callback.
 * The visual status subscription from OnInitialized wires both buttons while showing, and while
 * hiding it unwires them, cancels any pending request and drops the callback. A register click
 * cancels any earlier request and shows a progress panel, then either toasts a localized failure
 * or hides the view and invokes the callback with REGISTERED.
 */
using System;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using R3;
using VContainer;

namespace Telbenix.Client
{
    public sealed class ClientRegisterClassCodeVRViewerWorkSubSceneViewObject : ViewObjectBase
    {
        /// <summary>
        /// Outcome passed as the callback's first argument; REGISTERED comes with host, port and
        /// class code, CLOSE with empty strings and port 0.
        /// </summary>
        public enum Result
        {
            REGISTERED,
            CLOSE,
        }
        
        // =====
        [Sirenix.Serialization.OdinSerialize]
        private readonly TMP_InputField _classCodeInputField = default;
        [Sirenix.Serialization.OdinSerialize]
        private readonly Button _registerBtn = default;
        [Sirenix.Serialization.OdinSerialize]
        private readonly Button _closeBtn = default;
        // =====
        [Inject]
        private readonly IRootSavedDataRepository _rootSavedDataRepository = default;
        [Inject]
        private readonly ClientCircleProgressMainSceneViewObject _clientCircleProgressMainSceneViewObject = default;
        [Inject]
        private readonly ClientToastMessageMainSceneViewObject _clientToastMessageMainSceneViewObject = default;
        // =====
        private Action<Result, string, int, string> _onResult = default;
        /// <summary>
        /// Source for the registration in flight, or null when none runs. A new click or hiding
        /// cancels it, and only the click that created it clears it again in its finally block.
        /// </summary>
        private CancellationTokenSource? _registerCTS = default;
        
        // =====
        public async UniTask Show(Action<Result, string, int, string> onResult, CancellationToken cancellationToken = default)
        {
            // The callback is stored before the base Show runs, so it is in place before the
            // buttons get their listeners.
            _onResult = onResult;
            await Show(cancellationToken);
        }

        /// <summary>
        /// Returns the access info, or null after logging on any failure; only
        /// OperationCanceledException propagates. Both return_code and data.result_code must equal
        /// their SUCCESS values before a result is built.
        /// </summary>
        private async UniTask<Result_GetAppAccessInfo?> GetAppAccessInfo(string classCode , CancellationToken cancellationToken = default)
        {
            try
            {
                // sending-json: { "class_code" : "input_value" }
                var requestData = new
                {
                    class_code = classCode,
                };

                var json_str = JsonConvert.SerializeObject(requestData);
                var json_bytes = Encoding.UTF8.GetBytes(json_str);
                // The path is appended directly to hostAddress, so that prefix must end with its
                // own separator.
                using var request = new UnityWebRequest($"{ClientBackendInfo.hostAddress}cert/app/GetAppAccessInfo", "POST");
                {
                    request.uploadHandler = new UploadHandlerRaw(json_bytes);
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SetRequestHeader("Content-Type", "application/json");

                    // Cancelling the token ends this await with an OperationCanceledException,
                    // which the catch filter below lets pass to the caller.
                    await request.SendWebRequest().ToUniTask(cancellationToken: cancellationToken);

                    // check response
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        var response_data = JsonConvert.DeserializeObject<Response_GetAppAccessInfo>(request.downloadHandler.text);
                        
                        // check return code
                        if (response_data.return_code != (int)Response_GetAppAccessInfo.ResultCode.SUCCESS)
                        {
                            Debug.LogWarning(
                                $"failed to get app access info\n" +
                                $"[class code : {classCode}]" +
                                $"[return code : {response_data.return_code}]" +
                                $"[return message : {response_data.return_message}]");
                            return null;
                        }

                        // check result code
                        if (response_data.data.result_code != (int)Response_GetAppAccessInfo.Data.ResultCode.SUCCESS)
                        {
                            Debug.LogWarning(
                                $"failed to get app access info\n" +
                                $"[class code : {classCode}]" +
                                $"[result data code : {response_data.data.result_code}]" +
                                $"[result data message : {response_data.data.result_message}]");
                            return null;
                        }
                        
                        // Host and class code are trimmed, and a missing port becomes 0: an
                        // access_port of null gives serverPort 0.
                        return new Result_GetAppAccessInfo()
                        {
                            serverIp = response_data.data.access_host.Trim(),
                            serverPort = response_data.data.access_port ?? 0,
                            classCode = classCode.Trim(),
                        };
                    }
                    else
                    { 
                        Debug.LogWarning(
                            $"failed to get app access info\n" +
                            $"[class code : {classCode}]" +
                            $"[request result : {request.result}]" +
                            $"[request error : {request.error}]");
                        return null;
                    }
                }
            }
            // Cancellation is expected when the screen closes or the button is clicked again. It
            // is not caught here, so the caller can tell it from a failure.
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Debug.LogError(
                    $"failed to get app access info\n" + 
                    $"[class code : {classCode}]" +
                    $"[error : {exception.Message}]");
                return null;
            }
        }

        // =====
        private class Result_GetAppAccessInfo
        {
            public string serverIp = string.Empty;
            public int serverPort = 0;
            public string classCode = string.Empty;
        }

        // =====
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Clearing the callback on disposal releases the caller's delegate even if the view is
            // never hidden.
            AddToFirstDisposable(Disposable.Create(() =>
            {
                _onResult = null;
            }));
            
            // Listeners follow the visual status, so the buttons respond only between SHOWING and
            // HIDING; every other status is ignored.
            AddToFirstDisposable(CurrentVisualStatus.Subscribe(_status =>
            {
                switch (_status)
                {
                    case VisualStatus.SHOWING:
                    {
                        OnShowing();
                    }
                    break;

                    case VisualStatus.HIDING:
                    {
                        OnHiding();
                    }
                    break;
                }
            }));
        }

        private void OnShowing()
        {
            // Each showing starts with an empty input, so no code from an earlier showing remains.
            _classCodeInputField.text = string.Empty;
            
            // Paired with the RemoveListener calls in OnHiding, so a show after a hide does not
            // add a second listener to either button.
            _registerBtn.onClick.AddListener(OnRegisterBtnClicked);
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }

        private void OnHiding()
        {
            // Cancelling sends a pending click handler into its OperationCanceledException catch.
            // Its finally still hides the progress panel, because _registerCTS is null by then.
            _registerCTS?.Cancel();
            _registerCTS = null;
            
            _registerBtn.onClick.RemoveListener(OnRegisterBtnClicked);
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);

            // Each show through the public Show must supply the callback again.
            _onResult = null;
        }

        /// <summary>
        /// Runs one registration attempt. Every exception is handled inside, since nothing awaits
        /// this handler.
        /// </summary>
        private async void OnRegisterBtnClicked()
        {
            _registerCTS?.Cancel();
            _registerCTS = null;
            
            // Linked to _runCTS, so cancelling that source also stops this request. The local cts
            // lets the finally block tell whether a later click has replaced it.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_runCTS.Token);
            _registerCTS = cts;

            try
            {
                // show wait panel
                await _clientCircleProgressMainSceneViewObject.Show(string.Empty, cts.Token);
                
                // try get app access info
                var classCode = _classCodeInputField.text.Trim();
                // The input is trimmed before it is sent, so "  AB12 " is posted as "AB12".
                var result = await GetAppAccessInfo(classCode, cts.Token);

                // Null covers a transport failure, a non-200 return code and a result code other
                // than 1, and all of them show the same message.
                if (result == null)
                {
                    var msg = await LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "FAILED_REGISTER_CLASS_CODE");
                    _clientToastMessageMainSceneViewObject.ShowAndAutoHide(msg).Forget();
                }
                else
                {
                    // save to root saved data
                    _rootSavedDataRepository.GetSavedData().onlineInfo.classCode = result.classCode;
                    // The code is saved before hiding, so it stays stored even when no callback is
                    // set.
                    _rootSavedDataRepository.SaveSavedData();
                    
                    // Captured before Hide because OnHiding clears _onResult; the callback runs
                    // only once the hide has finished.
                    var onResult = _onResult;
                    Hide().ContinueWith(() =>
                    {
                        onResult?.Invoke(Result.REGISTERED, result.serverIp, result.serverPort, result.classCode);
                    })
                    .Forget();
                }
            }
            catch (OperationCanceledException)
            {
                // Hidden or clicked again: the registration was cancelled, which is no failure.
            }
            catch
            {
                // Any other exception thrown in the try block ends in the same localized failure
                // toast as a null result.
                var msg = await LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "FAILED_REGISTER_CLASS_CODE");
                _clientToastMessageMainSceneViewObject.ShowAndAutoHide(msg).Forget();
            }
            finally
            {
                // hide wait panel, unless a later click has taken it over for its own request
                if (_registerCTS == null || ReferenceEquals(_registerCTS, cts))
                {
                    // Example: click A starts, then click B cancels A and sets _registerCTS to B's
                    // source. A's finally sees B and leaves the panel up for B. If hiding set the
                    // field to null instead, A hides the panel.
                    await _clientCircleProgressMainSceneViewObject.Hide();
                }
                
                if (ReferenceEquals(_registerCTS, cts))
                {
                    // Cleared only while it still refers to this click's source, so a newer click
                    // keeps its own source.
                    _registerCTS = null;
                }
                
                // Disposed last, after the reference comparisons above, which need only the
                // reference and not the token.
                cts.Dispose();
            }
        }

        private void OnCloseBtnClicked()
        {
            // Captured before Hide, because hiding clears _onResult before the continuation runs.
            var onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.CLOSE, string.Empty, 0, string.Empty);
            })
            .Forget();
        }
    }
}
