/*
 * Drives one video tile for a remote user: LiveKit events pushed in from outside set its
 * placeholder images, name and video texture, while pointer input is split into delayed single
 * clicks and immediate double clicks. A single click fires only if no second press lands within
 * DOUBLE_CLICK_TIME, which is why it runs as a cancellable UniTask. The voice buttons solo or mute
 * the user through the shared ClientVRViewerLiveKitService. LateUpdate re-reads that service every
 * frame to decide which voice button is visible, so it overrides whatever the click handlers set.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using LiveKit.Proto;
using LiveKit;
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using TMPro;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.UI;
using VContainer;
using VContainer.Unity;
using UnityEngine.EventSystems;

namespace Telbenix.Client
{
    /// <summary>
    /// One tile in the multi-view grid or the single-view list, bound to a remote user by id; a
    /// single click toggles selection and raises OnSelectionChanged, a double click raises
    /// OnDoubleClicked.
    /// </summary>
    public sealed class MultiViewUserItem : SerializedMonoBehaviour, IPointerDownHandler
    {
        /// <summary>
        /// Seconds. It is used both as the double-click window and, times 1000, as the 200 ms delay
        /// before a single click is reported.
        /// </summary>
        private const float DOUBLE_CLICK_TIME = 0.2f;
        [OdinSerialize] private readonly Image _unpublishedImg;
        [OdinSerialize] private readonly Image _leavedImg;
        [OdinSerialize] private readonly RawImage _subscribedUserScreenRawImg;
        [OdinSerialize] private readonly AspectRatioFitter _subscribedUserScreenAspectRatioFitter;
        [OdinSerialize] private readonly TMP_Text _userNameText;
        [OdinSerialize] private readonly Button _voiceOffBtn;
        [OdinSerialize] private readonly Button _voiceOnBtn;
        [OdinSerialize] private readonly Image _selectedImg;
        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;

        /// <summary>
        /// Token source of the pending single click, or null when none is waiting. It is cancelled
        /// by a second press or replaced by a newer wait.
        /// </summary>
        private CancellationTokenSource _clickCTS;
        /// <summary>
        /// Unscaled time of the last press that started a single-click wait. It is reset to 0 after
        /// a double click, so a third quick press starts a new wait instead of another double
        /// click.
        /// </summary>
        private float _lastClickTime = 0f;

        /// <summary>
        /// Stays DateTime.MinValue until OnUserJoined copies the user's join time.
        /// </summary>
        private DateTime _joinedAt = DateTime.MinValue;
        public DateTime JoinedAt => _joinedAt;
        
        private string _userId = string.Empty;
        public string UserId => _userId;
        
        private string _name = string.Empty;
        public string Name => _name;
        
        public bool Selected
        {
            // Selection has no field of its own; it is the active state of the highlight image, so
            // toggling that image elsewhere also changes Selected.
            get => _selectedImg.gameObject.activeSelf;
            set => _selectedImg.gameObject.SetActive(value);
        }
        
        /// <summary>
        /// Seconds that a muted user's voice button stays visible after a click. LateUpdate counts
        /// _voiceShowTime down from here, and any negative value hides the button.
        /// </summary>
        private readonly float MAX_VOICE_SHOW_TIME = 5f;
        private float _voiceShowTime = -1f;

        private async UniTaskVoid WaitAndProcessSingleClick()
        {
            // Cancel any earlier wait so only the newest press can turn into a single click.
            _clickCTS?.Cancel();
            _clickCTS?.Dispose();

            _clickCTS = new CancellationTokenSource();

            try
            {
                // The true argument ignores time scale, matching the Time.unscaledTime check in
                // OnPointerDown, so a changed timeScale doesn't stretch the window.
                await UniTask.Delay((int)(DOUBLE_CLICK_TIME * 1000), true, cancellationToken: _clickCTS.Token);
                // Reached only if no second press cancelled the token within the 200 ms.
                OnSingleClick();
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Disposes and forgets the source once the wait ends, whether it completed or was
                // cancelled.
                _clickCTS?.Dispose();
                _clickCTS = null;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Example: a press at 10.00 s starts a wait. A press at 10.15 s is within 0.2 s, so it
            // becomes a double click and cancels the wait. A press at 10.25 s comes after the
            // single click already fired at 10.20 s, so it starts a new wait.
            float now = Time.unscaledTime;

            if (now - _lastClickTime <= DOUBLE_CLICK_TIME)
            {
                _clickCTS?.Cancel();
                _clickCTS?.Dispose();
                _clickCTS = null;
            
                _lastClickTime = 0f;
                OnDoubleClick();
            }
            else
            {
                _lastClickTime = now;
                WaitAndProcessSingleClick().Forget();
            }
        }

        private void OnSingleClick()
        {
            Selected = !Selected;

            // Starts the 5-second window in which LateUpdate shows the voice button for a muted
            // user.
            _voiceShowTime = MAX_VOICE_SHOW_TIME;

            // Reported after the toggle, so listeners read the new state.
            OnSelectionChanged?.Invoke(this, Selected);
        }

        /// <summary>
        /// Raised by a single click with the tile and its new selected state.
        /// </summary>
        public System.Action<MultiViewUserItem, bool> OnSelectionChanged;

        /// <summary>
        /// Raised by a double click. The pending single click is cancelled first, so a double click
        /// does not also toggle selection.
        /// </summary>
        public System.Action<MultiViewUserItem> OnDoubleClicked;

        private void OnDoubleClick()
        {
            OnDoubleClicked?.Invoke(this);
        }

        /// <summary>
        /// Solos this user: it unmutes the matching remote user and mutes every other one. It then
        /// ends the window, and LateUpdate shows the on button while this user is unmuted.
        /// </summary>
        public void OnVoiceOffBtnClicked()
        {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach((_remoteUser) =>
            {
                if (string.Equals(_remoteUser.Id, _userId))
                {
                    _remoteUser.SetAudioMuted(false);
                }
                else
                {
                    _remoteUser.SetAudioMuted(true);
                }
            });

            _voiceShowTime = -1f;
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(true);
        }

        /// <summary>
        /// Mutes only this user and leaves the others as they are. Restarting the 5-second window
        /// lets LateUpdate show the off button so the user can be unmuted again.
        /// </summary>
        public void OnVoiceOnBtnClicked()
        {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach((_remoteUser) =>
            {
                if (string.Equals(_remoteUser.Id, _userId))
                {
                    _remoteUser.SetAudioMuted(true);
                }
            });

            _voiceShowTime = MAX_VOICE_SHOW_TIME;
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(true);
        }
        
        /// <summary>
        /// Resets the tile to its placeholder state: the unpublished image is shown, any old
        /// texture is cleared and selection is dropped. The id, name and join time are copied from
        /// the event.
        /// </summary>
        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined)
        {
            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            _joinedAt = remoteUser_isRejoined.remoteUser.JoinedAt;
            _userId = remoteUser_isRejoined.remoteUser.Id;
            _name = remoteUser_isRejoined.remoteUser.Name;

            _subscribedUserScreenRawImg.texture = null;
            _subscribedUserScreenRawImg.color = Color.clear;

            _userNameText.text = remoteUser_isRejoined.remoteUser.Name;

            _selectedImg.gameObject.SetActive(false);
        }

        /// <summary>
        /// A destroyed user gets a blank tile with no name or selection. Otherwise the left image
        /// is shown and the name and selection are kept. The stored id is not cleared in either
        /// case.
        /// </summary>
        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed)
        {
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(!remoteUser_isDestroyed.isDestroyed);

            _userNameText.text = remoteUser_isDestroyed.isDestroyed ? string.Empty : remoteUser_isDestroyed.remoteUser.Name;

            _subscribedUserScreenRawImg.texture = null;
            _subscribedUserScreenRawImg.color = Color.clear;

            Selected = !remoteUser_isDestroyed.isDestroyed && Selected;
        }
        
        /// <summary>
        /// Only hides the placeholders; the picture appears when a texture arrives.
        /// </summary>
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser _)
        {
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);
        }

        /// <summary>
        /// There is no id check here, so the texture and attributes of whichever user the event
        /// carries are applied. A null texture makes the image transparent and skips the layout
        /// step.
        /// </summary>
        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser remoteUser, Texture2D texture) remoteUser_texture)
        {
            _subscribedUserScreenRawImg.texture = remoteUser_texture.texture;
            _subscribedUserScreenRawImg.color = remoteUser_texture.texture == null ? Color.clear : Color.white;

            if (_subscribedUserScreenRawImg.texture != null)
            {
                // Users whose deviceModel attribute equals "quest", ignoring case, are sized by
                // height; everyone else is sized by width.
                _subscribedUserScreenAspectRatioFitter.aspectMode = remoteUser_texture.remoteUser.GetAttributeValue("deviceModel").Equals("quest", StringComparison.OrdinalIgnoreCase)
                    ? AspectRatioFitter.AspectMode.HeightControlsWidth
                    : AspectRatioFitter.AspectMode.WidthControlsHeight;
                // Width over height; for example, a 1920×1080 texture gives 1.78.
                _subscribedUserScreenAspectRatioFitter.aspectRatio = (float)_subscribedUserScreenRawImg.texture.width / _subscribedUserScreenRawImg.texture.height;
                // A negative width or height in uvRect samples that axis backwards. So _0 and
                // unknown values flip vertically, _90 shows the texture as is, _180 flips
                // horizontally and _270 flips both ways.
                _subscribedUserScreenRawImg.uvRect = remoteUser_texture.remoteUser.VideoFrame.Rotation switch
                {
                    VideoRotation._0 => new Rect(0f, 1f, 1f, -1f),
                    VideoRotation._90 => new Rect(0f, 0f, 1f, 1f),
                    VideoRotation._180 => new Rect(1f, 0f, -1f, 1f),
                    VideoRotation._270 => new Rect(1f, 1f, -1f, -1f),
                    _ => new Rect(0f, 1f, 1f, -1f)
                };
            }
        }
        
        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser _)
        {
            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            _subscribedUserScreenRawImg.texture = null;
            _subscribedUserScreenRawImg.color = Color.clear;
        }
        
        /// <summary>
        /// Audio track events change nothing on the tile; the voice buttons follow IsAudioMuted in
        /// LateUpdate.
        /// </summary>
        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser _)
        {
            
        }
        
        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser _)
        {
            
        }
        
        /// <summary>
        /// Wires the voice buttons once; their handlers act on whatever _userId holds at click
        /// time.
        /// </summary>
        private void Awake()
        {
            _voiceOffBtn.onClick.AddListener(OnVoiceOffBtnClicked);
            _voiceOnBtn.onClick.AddListener(OnVoiceOnBtnClicked);
        }

        private void LateUpdate()
        {
            // Looks the user up by id every frame, so the buttons follow mute changes made from
            // anywhere.
            ClientVRViewerLiveKitService.RemoteUser remoteUser = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _userId));
            // If no user matches, for example before any join or after the user is gone from the
            // list, both buttons are hidden.
            if (remoteUser == null)
            {
                _voiceOffBtn.gameObject.SetActive(false);
                _voiceOnBtn.gameObject.SetActive(false);
            }
            else
            {
                if (!remoteUser.IsAudioMuted)
                {
                    _voiceOffBtn.gameObject.SetActive(false);
                    _voiceOnBtn.gameObject.SetActive(true); 
                }
                else
                {
                    // When the user is muted, the off button shows only while the window lasts; at
                    // 60 fps, 5 seconds is about 300 frames.
                    if (_voiceShowTime >= 0f)
                    {
                        _voiceShowTime -= Time.deltaTime;

                        _voiceOffBtn.gameObject.SetActive(true);
                        _voiceOnBtn.gameObject.SetActive(false);
                    }
                    else
                    {
                        _voiceOffBtn.gameObject.SetActive(false);
                        _voiceOnBtn.gameObject.SetActive(false);
                    }
                }
            }
        }
    }
}
