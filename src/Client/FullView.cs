/*
 * Shows one remote user's video full-screen and manages that user's voice buttons. Show stores the
 * user id and replays the user's current join and video state through the public event handlers;
 * every handler ignores events whose user id differs from the stored one. A single press reveals
 * the voice-off button for a few seconds, and a second press within the double-click window hides
 * the view. LateUpdate reads the service's user list each frame and picks the visible voice button
 * from the user's mute state, so mute changes made anywhere show up here.
 */
using Cysharp.Threading.Tasks;
using LiveKit.Proto;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using System;
using System.Linq;
using System.Threading;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client {
    public sealed class FullView : SerializedMonoBehaviour, IPointerDownHandler {
        [OdinSerialize] private readonly AnimationUI _animationUI;
        [OdinSerialize] private readonly GameObject  _root;

        /// <summary>
        /// Placeholder for a user who has joined but shows no video; OnVideoTrackSubscribed and
        /// OnUserLeft turn it off.
        /// </summary>
        [OdinSerialize] private readonly Image        _unpublishedImg;
        /// <summary>
        /// Placeholder for a user present in the list but not really joined, or one who left
        /// without being destroyed.
        /// </summary>
        [OdinSerialize] private readonly Image        _leavedImg;
        [OdinSerialize] private readonly RawImage     _userScreenRawImage;
        [OdinSerialize] private readonly AspectRatioFitter _userScreenAspectRatioFitter;

        [OdinSerialize] private readonly Button _returnBtn;
        [OdinSerialize] private readonly Button _voiceOffBtn;
        [OdinSerialize] private readonly Button _voiceOnBtn;

        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;

        private const float DOUBLE_CLICK_TIME = 0.2f;
        private CancellationTokenSource _clickCTS;
        /// <summary>
        /// Unscaled time of the last press that started a single-click wait. It resets to 0 after a
        /// double click, so presses at 10.00, 10.15 and 10.30 give one double click and then a new
        /// single-click wait, not a second double click.
        /// </summary>
        private float _lastClickTime;

        /// <summary>
        /// Id of the user on screen. Every event handler compares against it, and Hide resets it.
        /// </summary>
        private string _userId = string.Empty;
        
        public string UserId { get { return _userId; } }
        /// <summary>
        /// Reads _root's active flag, not this component's; OnPointerDown and LateUpdate do nothing
        /// while it is false.
        /// </summary>
        public bool IsShow() { return _root.activeSelf; }

        public void Show(string userId) {
            _userId = userId;

            // Both buttons start hidden; LateUpdate picks the right one once the view counts as
            // shown.
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(false);

            // Show marks the user as joined and pulls the current texture. If the user is missing,
            // the error is logged but the view still animates open with a blank screen.
            var remoteUser = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, userId));
            if (remoteUser != null) {
                OnUserJoined((remoteUser, false));
                // As MultiView.Show replays it: a user already publishing video is not unpublished.
                if (remoteUser.VideoStream != null) {
                    OnVideoTrackSubscribed(remoteUser);
                }
            }
            else {
                Debug.LogError($"failed to show full view because user not found.\n[UserId: {userId}]");
            }

            _animationUI.Play("SHOW_FULL_VIEW", true);
        }

        public void Hide() {
            // Returns early when the view is not visible, so a later double click or
            // destroyed-user event does not replay the hide animation.
            if (!gameObject.activeSelf || !_root.activeSelf) {
                return;
            }
            
            // A negative countdown makes LateUpdate hide both buttons while the user is muted.
            _voiceShowTime = -1.0f;
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(false);
            
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);

            // 클릭 취소 (더블 클릭 시)
            _clickCTS?.Cancel();
            // Releasing the pending wait here means OnSingleClick cannot fire after the view has
            // closed.
            _clickCTS?.Dispose();
            _clickCTS      = null;
            _lastClickTime = 0;
            
            _animationUI.Play("HIDE_FULL_VIEW", true);

            // Clearing the id makes later events for the previous user fail every id check.
            _userId                   = string.Empty;
            _userScreenRawImage.texture = null;
            // A transparent tint keeps the empty RawImage from drawing as a solid white box.
            _userScreenRawImage.color   = Color.clear;
        }

        /// <summary>
        /// Each call cancels and replaces the previous token source, so an earlier pending single
        /// click is dropped in favour of the newest press.
        /// </summary>
        private async UniTaskVoid WaitAndProcessSingleClick() {
            _clickCTS?.Cancel();
            _clickCTS?.Dispose();
            _clickCTS = new CancellationTokenSource();

            try {
                // A click counts as single only if no second press lands within 0.2 s. The delay
                // is 200 ms of unscaled time, as the double-click check measures, and a second
                // press cancels this token before OnSingleClick runs.
                await UniTask.Delay((int)(DOUBLE_CLICK_TIME * 1000), true, cancellationToken: _clickCTS.Token);

                OnSingleClick();
            }
            catch (OperationCanceledException) { }
            finally {
                // Runs whether the delay finished or was cancelled, so the source is released in
                // both cases.
                _clickCTS?.Dispose();
                _clickCTS = null;
            }
        }

        public void OnPointerDown(PointerEventData eventData) {
            if (!IsShow()) {
                return;
            }

            float curTime = Time.unscaledTime;
            // Example: a press at 3.00 stores 3.00 and starts a wait. A press at 3.15 gives 0.15 ≤
            // 0.2, cancels the wait and closes the view. A press at 3.25 gives 0.25, which starts
            // a fresh single-click wait instead.
            if (curTime - _lastClickTime <= DOUBLE_CLICK_TIME) {
                _clickCTS?.Cancel();
                _clickCTS?.Dispose();
                _clickCTS      = null;
                _lastClickTime = 0;

                OnDoubleClick();
            }
            else {
                _lastClickTime = curTime;

                // Forget starts the wait without awaiting it, so the pointer handler returns at
                // once.
                WaitAndProcessSingleClick().Forget();
            }
        }

        private void OnSingleClick() {
            // Starts a 5-second countdown; LateUpdate shows the voice-off button while the user is
            // muted and the countdown is not negative.
            _voiceShowTime = MAX_VOICE_SHOW_TIME;
        }
        
        private void OnDoubleClick() {
            Hide();
        }

        private void OnReturnBtnClicked() {
            Hide();
        }

        /// <summary>
        /// Unmutes the shown user and mutes every other remote user, so only this user is heard.
        /// </summary>
        public void OnVoiceOffBtnClicked() {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach(_remoteUser => {
                if (string.Equals(_remoteUser.Id, _userId)) {
                    _remoteUser.SetAudioMuted(false);
                }
                else {
                    _remoteUser.SetAudioMuted(true);
                }
            });

            _voiceShowTime = -1.0f;
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(true);
        }

        /// <summary>
        /// Mutes only the shown user and leaves the others' mute state as it is.
        /// </summary>
        public void OnVoiceOnBtnClicked() {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach(_remoteUser => {
                if (string.Equals(_remoteUser.Id, _userId)) {
                    _remoteUser.SetAudioMuted(true);
                }
            });

            _voiceShowTime = MAX_VOICE_SHOW_TIME;
            _voiceOffBtn.gameObject.SetActive(false);
            // LateUpdate sets both buttons again from mute state, so these values hold only until
            // its next run.
            _voiceOnBtn.gameObject.SetActive(true);
        }

        /// <summary>
        /// IsRealJoined true shows the unpublished placeholder and false shows the left one. It
        /// then forwards the current texture, which is null without a video stream and blanks the
        /// screen. The isRejoined flag is not read.
        /// </summary>
        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined) {
            if (!string.Equals(_userId, remoteUser_isRejoined.remoteUser.Id)) {
                return;
            }

            _unpublishedImg.gameObject.SetActive(remoteUser_isRejoined.remoteUser.IsRealJoined);
            _leavedImg.gameObject.SetActive(!remoteUser_isRejoined.remoteUser.IsRealJoined);

            OnVideoTrackTextureReceived((remoteUser_isRejoined.remoteUser, remoteUser_isRejoined.remoteUser.VideoStream?.Texture));
        }

        /// <summary>
        /// A user who left but was not destroyed keeps the view open with the left placeholder and
        /// a blank screen; a destroyed user closes the view through Hide.
        /// </summary>
        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed) {
            if (!string.Equals(_userId, remoteUser_isDestroyed.remoteUser.Id)) {
                return;
            }

            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(!remoteUser_isDestroyed.isDestroyed);

            if (!remoteUser_isDestroyed.isDestroyed) {
                _userScreenRawImage.texture = null;
                _userScreenRawImage.color   = Color.clear;
            }
            else {
                Hide();
            }
        }
        
        /// <summary>
        /// Only clears the placeholders; the picture itself arrives through
        /// OnVideoTrackTextureReceived.
        /// </summary>
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            if (!string.Equals(_userId, remoteUser.Id)) {
                return;
            }

            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);
        }

        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser remoteUser, Texture2D texture) remoteUser_texture) {
            if (!string.Equals(_userId, remoteUser_texture.remoteUser.Id)) {
                return;
            }

            _userScreenRawImage.texture = remoteUser_texture.texture;
            // A white tint draws the texture unchanged; a clear tint hides the image when there is
            // no texture.
            _userScreenRawImage.color   = remoteUser_texture.texture == null ? Color.clear : Color.white;

            // The uvRect switch below mirrors the sampled region with negative sizes: rotation 0
            // uses (0,1,1,-1), a vertical flip; 180 flips horizontally; 270 flips both ways; 90
            // samples unflipped. Unknown rotations fall back to the rotation-0 rect.
            if (_userScreenRawImage.texture != null) {
                // FIT GAME VIEW
                var deviceModel = remoteUser_texture.remoteUser.GetAttributeValue("deviceModel");
                // A "quest" device model, in any letter case, fits the whole frame inside the
                // parent. Any other model fills the parent and crops the overflow.
                _userScreenAspectRatioFitter.aspectMode = string.Equals(deviceModel, "quest", StringComparison.OrdinalIgnoreCase)
                                                              ? AspectRatioFitter.AspectMode.FitInParent
                                                              : AspectRatioFitter.AspectMode.EnvelopeParent;
                // The cast avoids integer division: a 1920×1080 texture gives 1.777…, where
                // integer division would give 1.
                _userScreenAspectRatioFitter.aspectRatio = (float)_userScreenRawImage.texture.width / _userScreenRawImage.texture.height;

                // REGION BY ROTATION
                _userScreenRawImage.uvRect = remoteUser_texture.remoteUser.VideoFrame.Rotation switch {
                                                 VideoRotation._0   => new Rect(0.0f, 1.0f, 1.0f,  -1.0f),
                                                 VideoRotation._90  => new Rect(0.0f, 0.0f, 1.0f,  1.0f),
                                                 VideoRotation._180 => new Rect(1.0f, 0.0f, -1.0f, 1.0f),
                                                 VideoRotation._270 => new Rect(1.0f, 1.0f, -1.0f, -1.0f),
                                                 _                  => new Rect(0.0f, 1.0f, 1.0f,  -1.0f)
                                             };
            }
        }

        /// <summary>
        /// The view stays open with the unpublished placeholder and a blank screen.
        /// </summary>
        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            if (!string.Equals(_userId, remoteUser.Id)) {
                return;
            }

            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            _userScreenRawImage.texture = null;
            _userScreenRawImage.color   = Color.clear;
        }

        /// <summary>
        /// Audio events are accepted and ignored; LateUpdate reads mute state directly instead.
        /// </summary>
        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser _) {}

        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser _) {}

        private void Awake() {
            _returnBtn.onClick.AddListener(OnReturnBtnClicked);
            _voiceOffBtn.onClick.AddListener(OnVoiceOffBtnClicked);
            _voiceOnBtn.onClick.AddListener(OnVoiceOnBtnClicked);
        }

        private readonly float MAX_VOICE_SHOW_TIME = 5.0f;
        
        /// <summary>
        /// Seconds left to show the voice-off button; negative means off.
        /// </summary>
        private float _voiceShowTime = -1.0f;

        /// <summary>
        /// Unmuted always shows the voice-on button. Muted shows the voice-off button while the
        /// countdown, decremented by scaled deltaTime, stays at or above zero; after that neither
        /// button shows.
        /// </summary>
        private void LateUpdate() {
            if (!IsShow()) {
                return;
            }

            var remoteUser = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _userId));
            // A user missing from the list hides both buttons.
            if (remoteUser == null) {
                _voiceOffBtn.gameObject.SetActive(false);
                _voiceOnBtn.gameObject.SetActive(false);
                return;
            }

            if (!remoteUser.IsAudioMuted) {
                _voiceOffBtn.gameObject.SetActive(false);
                _voiceOnBtn.gameObject.SetActive(true);
            }
            else {
                if (_voiceShowTime >= 0.0f) {
                    _voiceShowTime -= Time.deltaTime;

                    _voiceOffBtn.gameObject.SetActive(true);
                    _voiceOnBtn.gameObject.SetActive(false);
                }
                else {
                    _voiceOffBtn.gameObject.SetActive(false);
                    _voiceOnBtn.gameObject.SetActive(false);
                }
            }
        }
    }
}
