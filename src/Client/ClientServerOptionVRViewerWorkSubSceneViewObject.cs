/*
 * Runs a dialog where the user picks an online or offline connection mode and edits the server
 * settings for that mode, saving choices through the injected saved-data repository. Show makes
 * the view visible and then awaits RefreshPanel, which reads the saved connection mode to choose
 * which panel and toggle button to display. In online mode the saved class code is posted to the
 * backend by GetAppAccessInfo while a progress indicator is shown, and the returned host and port
 * fill read-only texts. In offline mode the saved or local IP, the port and the class code prefill
 * input fields that are validated before saving. Button listeners are attached when the view
 * starts showing and removed when it starts hiding, and hiding also cancels any pending lookup.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Text;
using System.Threading;
using TMPro;
using R3;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using UnityEngine.UI;
using VContainer;
using Telbenix.Root;
using Telbenix.Core;

namespace Telbenix.Client
{
    /// <summary>
    /// Button and panel references are filled by the Odin serializer and services and sibling views
    /// are injected by VContainer; this class never assigns either set itself.
    /// </summary>
    public sealed class ClientServerOptionVRViewerWorkSubSceneViewObject : ViewObjectBase
    {
        // Odin Serializer
        [Sirenix.Serialization.OdinSerialize]
        private readonly Button _onlineBtn;
        [Sirenix.Serialization.OdinSerialize]
        private readonly Button _offlineBtn;
        [Sirenix.Serialization.OdinSerialize]
        private readonly Button _closeBtn;
        [Sirenix.Serialization.OdinSerialize]
        private readonly OnlinePanel _onlinePanel;
        [Sirenix.Serialization.OdinSerialize]
        private readonly OfflinePanel _offlinePanel;


        // VContainer
        [Inject]
        private readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject]
        private readonly ClientCircleProgressMainSceneViewObject _clientCircleProgressMainSceneViewObject;
        [Inject]
        private readonly ClientToastMessageMainSceneViewObject _clientToastMessageMainSceneViewObject;
        [Inject]
        private readonly ClientRegisterClassCodeVRViewerWorkSubSceneViewObject _clientRegisterClassCodeVRViewerWorkSubSceneViewObject;


        // Variables
        private CancellationTokenSource? _refreshOnlinePanelCTS = null;


        /// <summary>
        /// OnlinePanel's texts are set only by code, either from the backend lookup or from the
        /// registration dialog's callback.
        /// </summary>
        public class OnlinePanel
        {
            public GameObject root;
            public TMP_Text serverIpText;
            public TMP_Text serverPortText;
            public TMP_Text classCodeText;
            public Button classCodeEditBtn;
            public Button saveBtn;
            public Button cancelBtn;
        }
        /// <summary>
        /// OfflinePanel's input fields are prefilled from saved data and read back, trimmed, when
        /// saving.
        /// </summary>
        public class OfflinePanel
        {
            public GameObject root;
            public TMP_InputField serverIpInputField;
            public TMP_InputField serverPortInputField;
            public TMP_InputField classCodeInputField;
            public Button getLocalIpBtn;
            public Button saveBtn;
            public Button cancelBtn;
        }
        /// <summary>
        /// Holds a lookup result whose host and class code are already trimmed; a missing port
        /// arrives here as 0.
        /// </summary>
        private class Result_GetAppAccessInfo
        {
            public string serverIp = string.Empty;
            public int serverPort = 0;
            public string classCode = string.Empty;
        }
        /// <summary>
        /// Asks the backend for the server address and port tied to a class code. Returns null on
        /// any failure, logging a warning or error; cancellation is no failure and passes through.
        /// </summary>
        private async UniTask<Result_GetAppAccessInfo?> GetAppAccessInfo(string classCode, CancellationToken cancellationToken = default)
        {
            try
            {
                // sending-json: { "class_code" : "input_value" }
                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    class_code = classCode
                });
                // The body is a single JSON object with the class code under class_code, sent as
                // UTF-8 bytes.
                byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonString);

                // The lookup path is appended directly to hostAddress with no separator added. The
                // using block disposes the request and its handlers even when the await below is
                // cancelled.
                using (UnityWebRequest request = new UnityWebRequest(
                    $"{ClientBackendInfo.hostAddress}cert/app/GetAppAccessInfo",
                    "POST"))
                {
                    // request-header
                    request.uploadHandler = new UploadHandlerRaw(jsonBytes);
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SetRequestHeader("Content-Type", "application/json");
                    // Content-Type: application/json

                    await request.SendWebRequest().ToUniTask(cancellationToken: cancellationToken);

                    // request-success
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        // An exception from parsing the text or from reading fields of the parsed
                        // object, such as malformed JSON, is caught below and ends as null.
                        Response_GetAppAccessInfo responseObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Response_GetAppAccessInfo>(request.downloadHandler.text);

                        // Two checks run in turn: the envelope's return_code first, then the
                        // payload's result_code. Both must equal their SUCCESS values before the
                        // data is used.
                        if (responseObject.return_code != (int)Response_GetAppAccessInfo.ResultCode.SUCCESS)
                        {
                            UnityEngine.Debug.LogWarning($"failed to get app access info\n" +
                                                            $"[class code : {classCode}]" +
                                                            $"[return code : {responseObject.return_code}]" +
                                                            $"[return message : {responseObject.return_message}]");
                            return null;
                        }

                        if (responseObject.data.result_code != (int)Response_GetAppAccessInfo.Data.ResultCode.SUCCESS)
                        {
                            UnityEngine.Debug.LogWarning($"failed to get app access info\n" +
                                                            $"[class code : {classCode}]" +
                                                            $"[result data code : {responseObject.data.result_code}]" +
                                                            $"[result data message : {responseObject.data.result_message}]");
                            return null;
                        }

                        // Example: an access_host with surrounding spaces and a null access_port
                        // yield the host without spaces and serverPort 0.
                        return new Result_GetAppAccessInfo()
                        {
                            serverIp = responseObject.data.access_host.Trim(),
                            serverPort = responseObject.data.access_port ?? 0,
                            classCode = classCode.Trim()
                        };
                    }
                    // request-failed
                    else
                    {
                        // Transport failures, including HTTP error statuses that UnityWebRequest
                        // reports as a non-success result, are logged here and fall through to the
                        // final return.
                        UnityEngine.Debug.LogWarning($"failed to get app access info\n" +
                                                        $"[class code : {classCode}]" +
                                                        $"[request result : {request.result}]" +
                                                        $"[request error : {request.error}]");
                    }
                }
            }
            // Cancellation is expected when the dialog hides or a newer refresh starts, so it is
            // neither logged nor turned into a failed lookup.
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                UnityEngine.Debug.LogError($"failed to get app access info\n[class code : {classCode}][error : {ex.Message}]");
            }
            // Reached on a failed request or any other exception; callers treat null as "no
            // address available".
            return null;
        }
        /// <summary>
        /// Each call re-reads saved data and rebuilds both panels, clearing the hidden panel's
        /// values so stale content is not carried across a mode switch.
        /// </summary>
        private async UniTask RefreshPanel(CancellationToken cancellationToken = default)
        {
            SavedData rootSavedData = _rootSavedDataRepository.GetSavedData();
            // online
            if (rootSavedData.connectionMode == ConnectionMode.ONLINE)
            {
                _onlineBtn.gameObject.SetActive(true);
                _offlineBtn.gameObject.SetActive(false);
                _onlinePanel.serverIpText.text = string.Empty;
                _onlinePanel.serverPortText.text = string.Empty;
                // The saved class code is shown before the lookup starts, so the panel is not
                // blank while it runs; IP and port stay empty until the lookup succeeds.
                _onlinePanel.classCodeText.text = rootSavedData.onlineInfo.classCode;
                _offlinePanel.serverIpInputField.text = string.Empty;
                _offlinePanel.serverPortInputField.text = string.Empty;
                _offlinePanel.classCodeInputField.text = string.Empty;
                _onlinePanel.root.SetActive(true);
                _offlinePanel.root.SetActive(false);

                // A previous lookup is cancelled and replaced here. That older refresh's finally
                // then finds that the field no longer points to its source and leaves the new one
                // alone.
                _refreshOnlinePanelCTS?.Cancel();
                _refreshOnlinePanelCTS = null;
                // Linking keeps the caller's token in effect, so cancelling either the caller's
                // token or the source held in _refreshOnlinePanelCTS stops the lookup.
                CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _refreshOnlinePanelCTS = linkedCTS;
                try
                {
                    await _clientCircleProgressMainSceneViewObject.Show(cancellationToken: linkedCTS.Token);
                    string classCode = rootSavedData.onlineInfo.classCode;
                    // A null result means any failure: a transport error, a non-200 return code or a
                    // result code other than 1. Cancellation ends in the catch below instead.
                    Result_GetAppAccessInfo? result = await GetAppAccessInfo(classCode, cancellationToken: linkedCTS.Token);
                    if(result == null)
                    {
                        // The toast is not awaited, so the refresh can finish and hide the
                        // progress indicator without waiting for the toast to close.
                        string localizedString = await LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "FAILED_GET_APP_ACCESS_INFO");
                        _clientToastMessageMainSceneViewObject.ShowAndAutoHide(localizedString).Forget();
                    }
                    else
                    {
                        // On success the returned values replace the saved class code shown
                        // earlier; a missing port is displayed as "0", which still counts as
                        // filled for the online save check.
                        _onlinePanel.serverIpText.text = result.serverIp;
                        _onlinePanel.serverPortText.text = result.serverPort.ToString();
                        _onlinePanel.classCodeText.text = result.classCode;
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation from hiding or from a newer refresh stays silent; any other
                    // exception, such as one from the progress indicator, is logged.
                    if (ex is not OperationCanceledException)
                        UnityEngine.Debug.LogError($"failed to refresh the online panel\n[error : {ex.Message}]");
                }
                finally
                {
                    // The progress indicator is hidden on every exit path, including cancellation
                    // and failure.
                    await _clientCircleProgressMainSceneViewObject.Hide();
                    // Example: refresh A is cancelled by refresh B, which stores source B; when
                    // A's finally runs the field holds B, so A disposes only its own source and
                    // leaves B in place.
                    if (ReferenceEquals(_refreshOnlinePanelCTS, linkedCTS))
                        _refreshOnlinePanelCTS = null;
                    linkedCTS.Dispose();
                }
            }
            // offline
            else
            {
                // A pending online lookup is stopped, so its late reply cannot touch the hidden
                // online panel.
                _refreshOnlinePanelCTS?.Cancel();
                _refreshOnlinePanelCTS = null;
                _onlineBtn.gameObject.SetActive(false);
                _offlineBtn.gameObject.SetActive(true);
                _onlinePanel.serverIpText.text = string.Empty;
                _onlinePanel.serverPortText.text = string.Empty;
                _onlinePanel.classCodeText.text = string.Empty;
                // An empty saved IP falls back to the device's local IP from ClientNetworkUtility.
                _offlinePanel.serverIpInputField.text = string.IsNullOrEmpty(rootSavedData.offlineInfo.serverIp) == true ? ClientNetworkUtility.GetLocalIp() : rootSavedData.offlineInfo.serverIp;
                _offlinePanel.serverPortInputField.text = string.IsNullOrEmpty(rootSavedData.offlineInfo.serverPort.ToString()) == true ? OfflineInfo.DEFAULT_SERVER_TCP_PORT.ToString() : rootSavedData.offlineInfo.serverPort.ToString();
                _offlinePanel.classCodeInputField.text = rootSavedData.offlineInfo.classCode;
                _onlinePanel.root.SetActive(false);
                _offlinePanel.root.SetActive(true);
            }
        }
        /// <summary>
        /// Online save is allowed only once the IP and port texts have been filled, by a successful
        /// lookup or by the registration dialog, and the class code is exactly 6 characters after
        /// trimming; for example "AB12C" fails with length 5.
        /// </summary>
        private bool IsValidOnlineClassCodeInputField()
        {
            string serverIp = _onlinePanel.serverIpText.text.Trim();
            string serverPort = _onlinePanel.serverPortText.text.Trim();
            string classCode = _onlinePanel.classCodeText.text.Trim();

            if (string.IsNullOrEmpty(serverIp) == true || 
                string.IsNullOrEmpty(serverPort) == true ||
                string.IsNullOrEmpty(classCode) == true ||
                classCode.Length != 6)
            {
                return false;
            }
            return true;
        }
        private bool IsValidOfflineIpInputField()
        {
            string ipString = _offlinePanel.serverIpInputField.text.Trim();
            return string.IsNullOrEmpty(ipString) == false;
        }
        /// <summary>
        /// The port must be non-empty and accepted by ClientNetworkUtility.IsValidPort.
        /// </summary>
        private bool IsValidOfflinePortInputField()
        {
            string portString = _offlinePanel.serverPortInputField.text.Trim();
            return string.IsNullOrEmpty(portString) == false && ClientNetworkUtility.IsValidPort(portString);
        }
        /// <summary>
        /// int.Parse throws on text it cannot parse, so this relies on being called only after
        /// IsValidOfflinePortInputField has passed, as the else-if chain in OnOfflineSaveBtnClicked
        /// ensures.
        /// </summary>
        private bool IsPortAvailableOfflinePortInputField()
        {
            return ClientNetworkUtility.IsPortAvailable(int.Parse(_offlinePanel.serverPortInputField.text.Trim()));
        }
        /// <summary>
        /// The offline class code follows the same rule as online: non-empty and exactly 6
        /// characters after trimming.
        /// </summary>
        private bool IsValidOfflineClassCodeInputField()
        {
            string classCode = _offlinePanel.classCodeInputField.text.Trim();
            return string.IsNullOrEmpty(classCode) == false && classCode.Length == 6;
        }
        /// <summary>
        /// Show awaits the panel refresh, so in online mode it returns only after the lookup
        /// finishes, fails or is cancelled.
        /// </summary>
        public override async UniTask Show(CancellationToken cancellationToken = default)
        {
            await base.Show(cancellationToken);

            // panel 초기화
            await RefreshPanel(cancellationToken);
        }
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Subscribing once at initialization ties listener wiring to visibility: SHOWING
            // attaches and HIDING detaches, so repeated shows do not stack duplicate handlers on
            // the buttons.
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
            _onlineBtn.onClick.AddListener(OnOnlineBtnClicked);
            _offlineBtn.onClick.AddListener(OnOfflineBtnClicked);
            // online
            _onlinePanel.classCodeEditBtn.onClick.AddListener(OnOnlineClassCodeEditBtnClicked);
            _onlinePanel.saveBtn.onClick.AddListener(OnOnlineSaveBtnClicked);
            _onlinePanel.cancelBtn.onClick.AddListener(OnOnlineCancelBtnClicked);
            // offline
            _offlinePanel.getLocalIpBtn.onClick.AddListener(OnOfflineGetLocalIpBtnClicked);
            _offlinePanel.saveBtn.onClick.AddListener(OnOfflineSaveBtnClicked);
            _offlinePanel.cancelBtn.onClick.AddListener(OnOfflineCancelBtnClicked);
            // common
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }
        /// <summary>
        /// Cancelling here stops a running lookup, so its result is not written to a view that is
        /// going away.
        /// </summary>
        private void OnHiding()
        {
            _refreshOnlinePanelCTS?.Cancel();
            _refreshOnlinePanelCTS = null;

            _onlineBtn.onClick.RemoveListener(OnOnlineBtnClicked);
            _offlineBtn.onClick.RemoveListener(OnOfflineBtnClicked);
            // online
            _onlinePanel.classCodeEditBtn.onClick.RemoveListener(OnOnlineClassCodeEditBtnClicked);
            _onlinePanel.saveBtn.onClick.RemoveListener(OnOnlineSaveBtnClicked);
            _onlinePanel.cancelBtn.onClick.RemoveListener(OnOnlineCancelBtnClicked);
            // offline
            _offlinePanel.getLocalIpBtn.onClick.RemoveListener(OnOfflineGetLocalIpBtnClicked);
            _offlinePanel.saveBtn.onClick.RemoveListener(OnOfflineSaveBtnClicked);
            _offlinePanel.cancelBtn.onClick.RemoveListener(OnOfflineCancelBtnClicked);
            // common
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
        }
        /// <summary>
        /// The online button is visible only in online mode, so clicking it switches to offline:
        /// the panels flip at once, the mode is saved, and RefreshPanel refills the offline fields
        /// without being awaited.
        /// </summary>
        private void OnOnlineBtnClicked()
        {
            _onlinePanel.root.SetActive(false);
            _offlinePanel.root.SetActive(true);
            _rootSavedDataRepository.GetSavedData().connectionMode = ConnectionMode.OFFLINE;
            _rootSavedDataRepository.SaveSavedData();
            RefreshPanel(_runCTS.Token).Forget();
        }
        /// <summary>
        /// Switches to online mode, saves it, and starts a lookup for the saved class code under
        /// _runCTS without awaiting it.
        /// </summary>
        private void OnOfflineBtnClicked()
        {
            _onlinePanel.root.SetActive(true);
            _offlinePanel.root.SetActive(false);
            _rootSavedDataRepository.GetSavedData().connectionMode = ConnectionMode.ONLINE;
            _rootSavedDataRepository.SaveSavedData();
            RefreshPanel(_runCTS.Token).Forget();
        }
        /// <summary>
        /// On REGISTERED the dialog's values only update the displayed texts; nothing is saved
        /// until the online save button is pressed.
        /// </summary>
        private void OnOnlineClassCodeEditBtnClicked()
        {
            _clientRegisterClassCodeVRViewerWorkSubSceneViewObject.Show((result, serverIp, serverPort, classCode) => {
                if (result == ClientRegisterClassCodeVRViewerWorkSubSceneViewObject.Result.REGISTERED)
                {
                    _onlinePanel.serverIpText.text = serverIp;
                    _onlinePanel.serverPortText.text = serverPort.ToString();
                    _onlinePanel.classCodeText.text = classCode;
                }
            }, _runCTS.Token).Forget();
        }
        private void OnOnlineSaveBtnClicked()
        {
            if (IsValidOnlineClassCodeInputField() == false)
            {
                    // The localized message is fetched asynchronously and the toast is shown once
                    // it arrives, while the handler returns at once.
                    LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "INVALID_CLASS_CODE").ToUniTask().ContinueWith(_localizedStringMessage =>
                    {
                        _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage).Forget();
                    }).Forget();
                return;
            }

            // Only the class code is saved; the IP and port shown come from the lookup and are
            // fetched again on the next refresh.
            _rootSavedDataRepository.GetSavedData().onlineInfo.classCode = _onlinePanel.classCodeText.text.Trim();
            _rootSavedDataRepository.SaveSavedData();

            Hide().Forget();
        }
        /// <summary>
        /// Cancelling leaves panel edits unsaved, but a mode switch already saved by a toggle
        /// button stays saved.
        /// </summary>
        private void OnOnlineCancelBtnClicked()
        {
            Hide().Forget();
        }
        private void OnOfflineGetLocalIpBtnClicked()
        {
            // The local IP replaces whatever was typed; nothing is saved until the offline save
            // button passes validation.
            _offlinePanel.serverIpInputField.text = ClientNetworkUtility.GetLocalIp();
        }
        /// <summary>
        /// Checks run in order: IP, port format, port availability, then class code. The first
        /// failure shows its toast and returns, so the port is parsed only after its format check
        /// has passed.
        /// </summary>
        private void OnOfflineSaveBtnClicked()
        {
            if (IsValidOfflineIpInputField() == false)
            {
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "INVALID_IP_ADDRESS").ToUniTask().ContinueWith(_localizedStringMessage =>
                {
                    _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage).Forget();
                }).Forget();
                return;
            }
            else if (IsValidOfflinePortInputField() == false)
            {
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "INVALID_PORT_NUMBER").ToUniTask().ContinueWith(_localizedStringMessage =>
                {
                    _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage).Forget();
                }).Forget();
                return;
            }
            else if (IsPortAvailableOfflinePortInputField() == false)
            {
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "PORT_NOT_AVAILABLE").ToUniTask().ContinueWith(_localizedStringMessage =>
                {
                    _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage).Forget();
                }).Forget();
                return;
            }
            else if(IsValidOfflineClassCodeInputField() == false)
            {
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "INVALID_CLASS_CODE").ToUniTask().ContinueWith(_localizedStringMessage =>
                {
                    _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage).Forget();
                }).Forget();
                return;
            }

            // All three offline values are stored trimmed and saved together before the dialog
            // hides.
            SavedData rootSavedData = _rootSavedDataRepository.GetSavedData();
            rootSavedData.offlineInfo.serverIp = _offlinePanel.serverIpInputField.text.Trim();
            rootSavedData.offlineInfo.serverPort = int.Parse(_offlinePanel.serverPortInputField.text.Trim());
            rootSavedData.offlineInfo.classCode = _offlinePanel.classCodeInputField.text.Trim();
            _rootSavedDataRepository.SaveSavedData();

            Hide().Forget();
        }
        private void OnOfflineCancelBtnClicked()
        {
            Hide().Forget();
        }
        /// <summary>
        /// Closing behaves like cancel: it hides the dialog without saving the current panel's
        /// fields.
        /// </summary>
        private void OnCloseBtnClicked()
        {
            Hide().Forget();
        }
    }
}
