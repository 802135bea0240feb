/*
 * Drives the viewer work screen. When the screen becomes visible it shows the top menu and either
 * the single view or the multi view, based on the saved split-screen type, and then runs an async
 * sequence that works out a server address and joins a LiveKit room. In online mode the address
 * comes from a backend lookup by class code; in offline mode it comes from the saved offline info.
 * Either way it is written to the connected-server repository, and the join reads it back from
 * there. LiveKit events are subscribed for one showing and fanned out to whichever of the single,
 * multi and full views is shown. Hiding cancels the sequence, hides every sub-view, drops the
 * subscriptions and leaves the room.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using LiveKit;
using MessagePack;
using Newtonsoft.Json;
using R3;
using Sirenix.Serialization;
using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using UnityEngine.UI;
using VContainer;
using Object = System.Object;

namespace Telbenix.Client
{
    /// <summary>
    /// One instance owns four sub-views, set through Odin serialization, and coordinates them with
    /// the LiveKit service and the shared toast, progress and scene-transition view objects.
    /// </summary>
    public sealed class ClientLobbyVRViewerWorkSubSceneViewObject : ViewObjectBase
    {
        /// <summary>
        /// The top menu is shown on every showing, whatever split-screen type is saved.
        /// </summary>
        [OdinSerialize]
        private readonly TopMenuView _topMenuView;
        /// <summary>
        /// The single view is used only when the saved or chosen split-screen type is _1.
        /// </summary>
        [OdinSerialize]
        private readonly SingleView _singleView;
        /// <summary>
        /// The multi view is used for every split-screen type other than _1, and it receives that
        /// type when shown.
        /// </summary>
        [OdinSerialize]
        private readonly MultiView _multiView;
        /// <summary>
        /// The full view starts hidden on each showing and is opened only by a double-click in the
        /// multi view.
        /// </summary>
        [OdinSerialize]
        private readonly FullView _fullView;

        // field - injection

        [Inject]
        private readonly IObjectResolver _objectResolver;
        [Inject]
        private readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject]
        private readonly IRootConnectedServerRepository _rootConnectedServerRepository;
        [Inject]
        private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;
        [Inject]
        private readonly ClientToastMessageMainSceneViewObject _clientToastMessageMainSceneViewObject;
        [Inject]
        private readonly ClientCircleProgressMainSceneViewObject _clientCircleProgressMainSceneViewObject;
        [Inject]
        private readonly ClientSceneTransitionMainSceneViewObject _clientSceneTransitionMainSceneViewObject;

        // field

        private CancellationTokenSource _sequenceCTS;
        /// <summary>
        /// Holds the seven LiveKit event subscriptions made by Sequence. It is disposed and set to
        /// null by OnHiding and by the disposable registered in OnInitialized.
        /// </summary>
        private SafeCompositeDisposable _liveKitServiceDisposable;

        // method
        
        private async UniTask<Result_GetAppAccessInfo> GetAppAccessInfo(string classCode, CancellationToken cancellationToken = default)
        {
            // Any failure here yields null instead of throwing, so the caller needs only one null
            // check. Cancellation is no failure and passes through.
            try
            {
                // The class code is sent as the class_code field in a JSON POST body.
                var input = new
                {
                    class_code = classCode
                };
                // The anonymous object serializes to a JSON object with one class_code property,
                // which is sent as UTF-8 bytes in the raw upload body.
                var inputJsonString = JsonConvert.SerializeObject(input);
                var inputBytes = Encoding.UTF8.GetBytes(inputJsonString);
                // The using declaration disposes the request when the method leaves, on every
                // path, including the null returns and a thrown cancellation.
                using var request = new UnityWebRequest(ClientBackendInfo.hostAddress + "cert/app/GetAppAccessInfo", "POST");
                request.uploadHandler = new UploadHandlerRaw(inputBytes);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                // The token passed in is the sequence's linked token, so hiding the view or
                // starting a new sequence aborts the await with an OperationCanceledException.
                await request.SendWebRequest().ToUniTask(cancellationToken: cancellationToken);
                if (request.result is UnityWebRequest.Result.Success)
                {
                    var response = JsonConvert.DeserializeObject<Response_GetAppAccessInfo>(request.downloadHandler.text);
                    // Success is checked at two levels: the envelope return_code first, then
                    // data.result_code. Both must equal SUCCESS. A null response or null data
                    // throws here, and the catch below turns that into null as well.
                    if (response.return_code != (int)Response_GetAppAccessInfo.ResultCode.SUCCESS)
                    {
                        Debug.LogWarning("failed to get app access info\n" +
                                         "[class code : " + classCode + "]" +
                                         $"[return code : {response.return_code}]" +
                                         "[return message : " + response.return_message + "]");
                        return null;
                    }
                    if(response.data.result_code != (int)Response_GetAppAccessInfo.Data.ResultCode.SUCCESS)
                    {
                        Debug.LogWarning("failed to get app access info\n" +
                                         "[class code : " + classCode + "]" +
                                         $"[result data code : {response.data.result_code}]" +
                                         "[result data message : " + response.data.result_message + "]");
                        return null;
                    }
                    return new Result_GetAppAccessInfo
                    {
                        serverIp = response.data.access_host.Trim(),
                        serverPort = response.data.access_port.HasValue ? response.data.access_port.Value : 0,
                        classCode = classCode.Trim()
                    };
                }
                else
                {
                    // A request that finished without Success is logged with its result and error
                    // text, and the caller gets null just as for a rejected code.
                    Debug.LogWarning("failed to get app access info\n" +
                                     "[class code : " + classCode + "]" +
                                     $"[request result : {request.result}]" +
                                     "[request error : " + request.error + "]");
                    return null;
                }
            }
            // Cancellation comes from hiding the view or starting a new sequence. It is not caught,
            // so it ends the sequence instead of counting as a failed lookup.
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Debug.LogError("failed to get app access info\n" +
                               "[class code : " + classCode + "]" +
                               $"[error : {exception.Message}]");
                return null;
            }
        }
        
        /// <summary>
        /// Only one run is meant to be active. A new call cancels the previous run's source, and
        /// the new source is linked to the caller's token, so either the caller or a later run can
        /// cancel this one.
        /// </summary>
        private async UniTask Sequence(CancellationToken cancellationToken = default)
        {
            // Cancelling here makes an older run's pending awaits throw, which ends that run
            // through its own finally.
            _sequenceCTS?.Cancel();
            var currentSequenceCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _sequenceCTS = currentSequenceCTS;
            try
            {
                // The spinner is shown with an empty message. The finally hides it whatever the
                // outcome: success, failure return or cancellation.
                await _clientCircleProgressMainSceneViewObject.Show(string.Empty, currentSequenceCTS.Token);

                // The failure paths record a change by setting autoEnter to false on this object
                // and then calling SaveSavedData with no arguments.
                var savedData = _rootSavedDataRepository.GetSavedData();

                // 접속 서버 정보 가져오기
                if (savedData.connectionMode is ConnectionMode.ONLINE)
                {
                    // Invalid online info ends the run without a network call. The fire-and-forget
                    // chain shows the transition, hides this view, shows the title view, hides the
                    // transition and then shows the NOT_SETUP_SERVER_INFO toast for 2 seconds.
                    // Because the chain is not awaited, Sequence returns at once and its finally
                    // runs while the chain is still in progress.
                    if(!savedData.onlineInfo.IsValidInfo())
                    {
                        savedData.autoEnter = false;
                        _rootSavedDataRepository.SaveSavedData();

                        _clientSceneTransitionMainSceneViewObject.Show().ContinueWith(() =>
                        {
                            this.Hide().ContinueWith(() =>
                            {
                                _objectResolver.Resolve<ClientTitleVRViewerWorkSubSceneViewObject>().Show().ContinueWith(() =>
                                {
                                    _clientSceneTransitionMainSceneViewObject.Hide().Forget();
                                    LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "NOT_SETUP_SERVER_INFO").ToUniTask().ContinueWith((_localizedStringMessage) =>
                                    {
                                        _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage, 2f).Forget();
                                    }).Forget();
                                }).Forget();
                            }).Forget();
                        }).Forget();
                        return;
                    }

                    // 접속할 서버의 정보 가져오기
                    var result = await GetAppAccessInfo(savedData.onlineInfo.classCode, currentSequenceCTS.Token);
                    // A null here covers every lookup failure: HTTP error, rejected code, bad body
                    // or exception. Only cancellation bypasses it by throwing.
                    if (result == null)
                    {
                        savedData.autoEnter = false;
                        _rootSavedDataRepository.SaveSavedData();

                        _clientSceneTransitionMainSceneViewObject.Show().ContinueWith(() =>
                        {
                            this.Hide().ContinueWith(() =>
                            {
                                _objectResolver.Resolve<ClientTitleVRViewerWorkSubSceneViewObject>().Show().ContinueWith(() =>
                                {
                                    _clientSceneTransitionMainSceneViewObject.Hide().Forget();
                                    LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "FAILED_GET_APP_ACCESS_INFO").ToUniTask().ContinueWith((_localizedStringMessage) =>
                                    {
                                        _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage, 2f).Forget();
                                    }).Forget();
                                }).Forget();
                            }).Forget();
                        }).Forget();
                        return;
                    }

                    // The looked-up host, port and trimmed class code are stored in the
                    // repository, and the join step below reads them back from there.
                    _rootConnectedServerRepository.SetServerIp(result.serverIp);
                    _rootConnectedServerRepository.SetServerPort(result.serverPort);
                    _rootConnectedServerRepository.SetClassCode(result.classCode);
                }
                else
                {
                    // In offline mode the server comes only from saved data. No backend lookup
                    // happens, and the values are stored exactly as saved.
                    if (!savedData.offlineInfo.IsValidInfo())
                    {
                        savedData.autoEnter = false;
                        _rootSavedDataRepository.SaveSavedData();

                        // This is the same back-to-title chain as for invalid online info, with
                        // the same NOT_SETUP_SERVER_INFO toast.
                        _clientSceneTransitionMainSceneViewObject.Show().ContinueWith(() =>
                        {
                            this.Hide().ContinueWith(() =>
                            {
                                _objectResolver.Resolve<ClientTitleVRViewerWorkSubSceneViewObject>().Show().ContinueWith(() =>
                                {
                                    _clientSceneTransitionMainSceneViewObject.Hide().Forget();
                                    LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "NOT_SETUP_SERVER_INFO").ToUniTask().ContinueWith((_localizedStringMessage) =>
                                    {
                                        _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage, 2f).Forget();
                                    }).Forget();
                                }).Forget();
                            }).Forget();
                        }).Forget();
                        return;
                    }

                    // Offline values go into the repository untrimmed, unlike the online result.
                    _rootConnectedServerRepository.SetServerIp(savedData.offlineInfo.serverIp);
                    _rootConnectedServerRepository.SetServerPort(savedData.offlineInfo.serverPort);
                    _rootConnectedServerRepository.SetClassCode(savedData.offlineInfo.classCode);
                }

                // LiveKit 입장
                _liveKitServiceDisposable = new()
                {
                    _clientVRViewerLiveKitService.OnUserJoined.Subscribe(OnUserJoined),
                    _clientVRViewerLiveKitService.OnUserLeft.Subscribe(OnUserLeft),
                    _clientVRViewerLiveKitService.OnVideoTrackSubscribed.Subscribe(OnVideoTrackSubscribed),
                    _clientVRViewerLiveKitService.OnVideoTrackTextureReceived.Subscribe(OnVideoTrackTextureReceived),
                    _clientVRViewerLiveKitService.OnVideoTrackUnsubscribed.Subscribe(OnVideoTrackUnsubscribed),
                    _clientVRViewerLiveKitService.OnAudioTrackSubscribed.Subscribe(OnAudioTrackSubscribed),
                    _clientVRViewerLiveKitService.OnAudioTrackUnsubscribed.Subscribe(OnAudioTrackUnsubscribed)
                };
                { 
                    // The seven subscriptions above are in place before JoinToRoom is awaited, so
                    // the handlers are attached for anything the service emits from the join
                    // onward. The class code doubles as the LiveKit room name.
                    var address = _rootConnectedServerRepository.GetServerIp();
                    var port = _rootConnectedServerRepository.GetServerPort();
                    var roomName = _rootConnectedServerRepository.GetClassCode();
                    var userId = UnityEngine.SystemInfo.deviceUniqueIdentifier;
                    var userName = "Viewer_" + ClientNetworkUtility.GetLocalIp();
                    // The metadata sent with the join always carries deviceModel set to "windows".
                    var metaData = new Dictionary<string, string>
                    {
                        {"deviceModel", "windows"}
                    };
                    // The join reports its outcome through the callback. On failure the callback
                    // runs the back-to-title chain with the FAILED_CONNECT_TO_MEDIA_SERVER toast.
                    // The sequence token is passed last, so cancellation can abort the join.
                    await _clientVRViewerLiveKitService.JoinToRoom(address, port, roomName, userId, userName, metaData, (isSuccess) =>
                        {
                            if (!isSuccess)
                            {
                                savedData.autoEnter = false;
                                _rootSavedDataRepository.SaveSavedData();

                                _clientSceneTransitionMainSceneViewObject.Show().ContinueWith(() =>
                                {
                                    this.Hide().ContinueWith(() =>
                                    {
                                        _objectResolver.Resolve<ClientTitleVRViewerWorkSubSceneViewObject>().Show().ContinueWith(() =>
                                        {
                                            _clientSceneTransitionMainSceneViewObject.Hide().Forget();
                                            LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "FAILED_CONNECT_TO_MEDIA_SERVER").ToUniTask().ContinueWith((_localizedStringMessage) =>
                                            {
                                                _clientToastMessageMainSceneViewObject.ShowAndAutoHide(_localizedStringMessage, 2f).Forget();
                                            }).Forget();
                                        }).Forget();
                                    }).Forget();
                                }).Forget();
                            }
                        },
                        currentSequenceCTS.Token);
                }
                // A failed join has left the room and goes back to the title with its own toast,
                // so this toast is only for a join that succeeded.
                if (_clientVRViewerLiveKitService.Room == null)
                {
                    return;
                }
                // The success toast is fetched asynchronously and shown for 2 seconds. The toast
                // view is resolved through the container here rather than taken from the injected
                // field.
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "CONNECTED_TO_MEDIA_SERVER").ToUniTask().ContinueWith((_localizedStringMessage) =>
                {
                    _objectResolver.Resolve<ClientToastMessageMainSceneViewObject>().ShowAndAutoHide(_localizedStringMessage, 2f).Forget();
                }).Forget();
            }
            finally
            {
                // The spinner hide is awaited without a token, so it still runs when the sequence
                // was cancelled.
                await _clientCircleProgressMainSceneViewObject.Hide();

                // The field is cleared only if it still holds this run's source. For example, if
                // run A is still finishing after run B has started, the field holds B's source, so
                // A leaves it alone and disposes only its own source.
                if (_sequenceCTS == currentSequenceCTS)
                {
                    _sequenceCTS = null;
                }
                currentSequenceCTS.Dispose();
            }
        }

        /// <summary>
        /// Registers two items with the base class's first-disposable collection: a cleanup that
        /// mirrors OnHiding but does not leave the room, and a subscription that maps visual-status
        /// changes to OnShowing and OnHiding.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            
            AddToFirstDisposable(Disposable.Create(() =>
            {
                // On disposal the cleanup cancels any running sequence, hides the sub-views and
                // drops the LiveKit subscriptions, so no handler fires on a torn-down view.
                _sequenceCTS?.Cancel();
                _sequenceCTS?.Dispose();
                _sequenceCTS = null;

                _fullView.Hide();
                _multiView.Hide();
                _singleView.Hide();
                _topMenuView.Hide();

                _liveKitServiceDisposable?.Dispose();
                _liveKitServiceDisposable = null;
            }));
            // Only the SHOWING and HIDING statuses trigger work. Every other status value is
            // ignored.
            AddToFirstDisposable(CurrentVisualStatus.Subscribe((_status) =>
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

        /// <summary>
        /// Lays out the sub-views from the saved display info and then starts the connection
        /// sequence without awaiting it, linked to _runCTS.Token.
        /// </summary>
        private void OnShowing()
        {
            var savedData = _rootSavedDataRepository.GetSavedData();
            
            _topMenuView.Show();
            
            // SplitScreenType._1 selects the single view. Any other type hides the single view and
            // shows the multi view with that type and the double-click handler.
            if (savedData.displayInfo.splitScreenType is SplitScreenType._1)
            {
                _singleView.Show();
                _multiView.Hide();
            }
            else
            {
                _singleView.Hide();
                _multiView.Show(savedData.displayInfo.splitScreenType, OnMultiViewDoubleClicked);
            }
            
            // Hiding the full view at each showing means a fresh showing never starts in the full
            // view.
            _fullView.Hide();
            
            Sequence(_runCTS.Token).Forget();
        }

        private void OnHiding()
        {
            // The sequence is cancelled first, so a pending lookup or join stops before the views
            // and the room are torn down.
            _sequenceCTS?.Cancel();
            _sequenceCTS?.Dispose();
            _sequenceCTS = null;

            _fullView.Hide();
            _multiView.Hide();
            _singleView.Hide();
            _topMenuView.Hide();

            // The subscriptions are disposed before LeaveFromRoom, so whatever the service emits
            // while leaving is not forwarded to this view object.
            _liveKitServiceDisposable?.Dispose();
            _liveKitServiceDisposable = null;

            _clientVRViewerLiveKitService.LeaveFromRoom();
        }

        /// <summary>
        /// The full view opens for the double-clicked user's id. The single and multi views keep
        /// their state beneath it.
        /// </summary>
        private void OnMultiViewDoubleClicked(MultiViewUserItem userItem)
        {
            _fullView.Show(userItem.UserId);
        }
        
        /// <summary>
        /// Switches layouts without rebuilding a view that is already in the right state. Moving
        /// from one multi layout to another keeps the multi view shown and passes the new type to
        /// it, instead of hiding and showing it again.
        /// </summary>
        public void OnSplitScreenTypeChanged(SplitScreenType splitScreenType)
        {
            if (splitScreenType is SplitScreenType._1)
            {
                // Each Show and Hide is guarded by IsShow, so choosing the type already in use
                // leaves both views untouched.
                if (_multiView.IsShow())
                {
                    _multiView.Hide();
                }
                if (!_singleView.IsShow())
                {
                    _singleView.Show();
                }
                
            }
            else
            {
                if (_singleView.IsShow())
                {
                    _singleView.Hide();
                }
                if (!_multiView.IsShow())
                {
                    _multiView.Show(splitScreenType, OnMultiViewDoubleClicked);
                }
                else
                {
                    _multiView.OnSplitScreenTypeChanged(splitScreenType);
                }
            }
        }

        /// <summary>
        /// Sorting changes go only to the single and multi views that are shown. The full view is
        /// never told.
        /// </summary>
        public void OnSortingTypeChanged(SortingType sortingType)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnSortingTypeChanged(sortingType);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnSortingTypeChanged(sortingType);
            }
        }
        
        /// <summary>
        /// Like sorting, the toggle is forwarded only to whichever of the single and multi views is
        /// shown. The full view does not receive it.
        /// </summary>
        public void OnCollectViewToggleValueChanged(bool isOn)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnCollectViewToggleValueChanged(isOn);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnCollectViewToggleValueChanged(isOn);
            }
        }

        /// <summary>
        /// Each LiveKit event is forwarded to every sub-view that is currently shown, and more than
        /// one can be shown at once, for example the full view opened over the multi view. The
        /// isRejoined flag is passed through unchanged.
        /// </summary>
        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnUserJoined(remoteUser_isRejoined);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnUserJoined(remoteUser_isRejoined);
            }
            if (_fullView.IsShow())
            {
                _fullView.OnUserJoined(remoteUser_isRejoined);
            }
        }

        /// <summary>
        /// The isDestroyed flag from the service is passed unchanged to each shown view, which
        /// decides how to treat the user leaving.
        /// </summary>
        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnUserLeft(remoteUser_isDestroyed);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnUserLeft(remoteUser_isDestroyed);
            }
            if (_fullView.IsShow())
            {
                _fullView.OnUserLeft(remoteUser_isDestroyed);
            }
        }

        /// <summary>
        /// A hidden sub-view does not get the subscription event, so it must rebuild its own state
        /// from elsewhere if it is shown later.
        /// </summary>
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnVideoTrackSubscribed(remoteUser);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnVideoTrackSubscribed(remoteUser);
            }
            if (_fullView.IsShow())
            {
                _fullView.OnVideoTrackSubscribed(remoteUser);
            }
        }

        /// <summary>
        /// Each received frame texture goes to every shown view, so the single, multi and full
        /// views can all draw the same texture.
        /// </summary>
        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser remoteUser, Texture2D texture) remoteUser_texture)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnVideoTrackTextureReceived(remoteUser_texture);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnVideoTrackTextureReceived(remoteUser_texture);
            }
            if (_fullView.IsShow())
            {
                _fullView.OnVideoTrackTextureReceived(remoteUser_texture);
            }
        }

        /// <summary>
        /// Unsubscribe events follow the same rule as subscribe events: only the sub-views shown at
        /// that moment hear about them.
        /// </summary>
        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnVideoTrackUnsubscribed(remoteUser);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnVideoTrackUnsubscribed(remoteUser);
            }
            if (_fullView.IsShow())
            {
                _fullView.OnVideoTrackUnsubscribed(remoteUser);
            }
        }

        /// <summary>
        /// Audio subscribe events are forwarded on the same IsShow checks as video events.
        /// </summary>
        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnAudioTrackSubscribed(remoteUser);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnAudioTrackSubscribed(remoteUser);
            }
            if (_fullView.IsShow())
            {
                _fullView.OnAudioTrackSubscribed(remoteUser);
            }
        }

        /// <summary>
        /// Audio unsubscribe events go to the same set of shown views as every other event here.
        /// </summary>
        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            if (_singleView.IsShow())
            {
                _singleView.OnAudioTrackUnsubscribed(remoteUser);
            }
            if (_multiView.IsShow())
            {
                _multiView.OnAudioTrackUnsubscribed(remoteUser);
            }
            if (_fullView.IsShow())
            {
                _fullView.OnAudioTrackUnsubscribed(remoteUser);
            }
        }

        // 내부 클래스

        private class Result_GetAppAccessInfo
        {
            /// <summary>
            /// The defaults apply only to a freshly constructed instance. GetAppAccessInfo sets all
            /// three fields whenever it returns a non-null result.
            /// </summary>
            public string serverIp = string.Empty;
            /// <summary>
            /// A port of 0 here means the backend response carried no access_port.
            /// </summary>
            public int serverPort = 0;
            public string classCode = string.Empty;
        }
    }
}
