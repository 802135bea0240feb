/*
 * Shows one chosen remote user in a large pane. SelectUser stores the user's id and pushes the
 * current video texture, and each LiveKit event handler then acts only when the event's user
 * matches that id. The voice buttons solo or mute that user through the shared
 * ClientVRViewerLiveKitService. LateUpdate re-reads the service every frame to decide which button
 * shows. A press on the pane opens a short window in which a muted user's voice button is visible.
 */
using System;
using System.Linq;
using LiveKit;
using LiveKit.Proto;
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VContainer;
using UnityEngine.EventSystems;

namespace Telbenix.Client
{
    public sealed class SingleViewSelectedUser : SerializedMonoBehaviour, IPointerDownHandler
    {
        [OdinSerialize] private readonly Image _unpublishedImg;
        [OdinSerialize] private readonly Image _leavedImg;
        [OdinSerialize] private readonly RawImage _selectedUserScreenRawImage;
        [OdinSerialize] private readonly AspectRatioFitter _selectedUserScreenAspectRatioFitter;
        [OdinSerialize] private readonly Button _voiceOffBtn;
        [OdinSerialize] private readonly Button _voiceOnBtn;
        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;
        
        /// <summary>
        /// Empty means no user is shown. Every handler compares against this id, so while it is
        /// empty they return early for any user whose id is non-empty.
        /// </summary>
        private string _userId = string.Empty;
        public string UserId => _userId;

        public void SelectUser(string userId)
        {
            // Clears the previous user first, so a failed lookup leaves the pane empty instead of
            // showing the old picture.
            UnselectUser();
            
            ClientVRViewerLiveKitService.RemoteUser remoteUserTarget = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, userId));
            if (remoteUserTarget == null)
            {
                return;
            }

            // Must be set before the call below, which returns early unless the ids match.
            _userId = userId;

            // Pushes the stream's current texture so the pane fills at once. With no stream the
            // texture is null and the image is made transparent.
            OnVideoTrackTextureReceived((remoteUserTarget, remoteUserTarget.VideoStream?.Texture));
        }

        /// <summary>
        /// Resets the id, the picture and both voice buttons; the placeholder images are left as
        /// they are.
        /// </summary>
        public void UnselectUser()
        {
            _userId = string.Empty;
            
            _selectedUserScreenRawImage.texture = null;
            _selectedUserScreenRawImage.color = Color.clear;
            
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(false);
        }

        public void Clear()
        {
            UnselectUser();
        }

        private readonly float MAX_VOICE_SHOW_TIME = 5f;
        private float _voiceShowTime = -1f;

        /// <summary>
        /// Ignored when no user is selected; otherwise it starts the 5-second window used by
        /// LateUpdate.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(_userId))
            {
                return;
            }

            _voiceShowTime = MAX_VOICE_SHOW_TIME;
        }

        /// <summary>
        /// Solos the shown user: it unmutes that user and mutes every other remote user, then ends
        /// the window. LateUpdate shows the on button while the user is unmuted.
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
        /// Mutes only the shown user; the restarted window makes LateUpdate show the off button for
        /// 5 seconds.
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

        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined)
        {
            // Only a join event for the user already shown resets the placeholders and reloads its
            // texture.
            if (!string.Equals(_userId, remoteUser_isRejoined.remoteUser.Id))
            {
                return;
            }
            
            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            OnVideoTrackTextureReceived((remoteUser_isRejoined.remoteUser, remoteUser_isRejoined.remoteUser.VideoStream?.Texture));
        }

        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed)
        {
            if (!string.Equals(_userId, remoteUser_isDestroyed.remoteUser.Id))
            {
                return;
            }
            
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(!remoteUser_isDestroyed.isDestroyed);

            // Clears the id, so later events for this user are ignored until SelectUser is called
            // again. The left image set above stays as it is.
            UnselectUser();
        }
        
        /// <summary>
        /// Only hides the placeholders; the picture arrives with the next texture.
        /// </summary>
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            if (!string.Equals(_userId, remoteUser.Id))
            {
                return;
            }
            
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);
        }

        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser remoteUser, Texture2D texture) remoteUser_texture)
        {
            if (!string.Equals(_userId, remoteUser_texture.remoteUser.Id))
            {
                return;
            }
            
            _selectedUserScreenRawImage.texture = remoteUser_texture.texture;
            _selectedUserScreenRawImage.color = remoteUser_texture.texture == null ? Color.clear : Color.white;

            if (_selectedUserScreenRawImage.texture != null)
            {
                // Uses the same layout rules as the tiles: a "quest" deviceModel, compared
                // ignoring case, sizes by height and any other sizes by width. The ratio is width
                // over height; for example, 1280×720 gives 1.78.
                _selectedUserScreenAspectRatioFitter.aspectMode = remoteUser_texture.remoteUser.GetAttributeValue("deviceModel").Equals("quest", StringComparison.OrdinalIgnoreCase)
                    ? AspectRatioFitter.AspectMode.HeightControlsWidth
                    : AspectRatioFitter.AspectMode.WidthControlsHeight;
                _selectedUserScreenAspectRatioFitter.aspectRatio = (float)_selectedUserScreenRawImage.texture.width / _selectedUserScreenRawImage.texture.height;
                // _0 and unknown rotations flip vertically, _90 shows the texture as is, _180
                // flips horizontally and _270 flips both axes.
                _selectedUserScreenRawImage.uvRect = remoteUser_texture.remoteUser.VideoFrame.Rotation switch
                {
                    VideoRotation._0 => new Rect(0f, 1f, 1f, -1f),
                    VideoRotation._90 => new Rect(0f, 0f, 1f, 1f),
                    VideoRotation._180 => new Rect(1f, 0f, -1f, 1f),
                    VideoRotation._270 => new Rect(1f, 1f, -1f, -1f),
                    _ => new Rect(0f, 1f, 1f, -1f)
                };
            }
        }
        
        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            if (!string.Equals(_userId, remoteUser.Id))
            {
                return;
            }
            
            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            _selectedUserScreenRawImage.texture = null;
            _selectedUserScreenRawImage.color = Color.clear;
        }
        
        /// <summary>
        /// Audio events change nothing here; the buttons follow IsAudioMuted in LateUpdate.
        /// </summary>
        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser _)
        {
            
        }
        
        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser _)
        {
            
        }
        
        private void Awake()
        {
            _voiceOffBtn.onClick.AddListener(OnVoiceOffBtnClicked);
            _voiceOnBtn.onClick.AddListener(OnVoiceOnBtnClicked);
        }

        private void LateUpdate()
        {
            // Runs every frame and overrides the button states set by the click handlers.
            ClientVRViewerLiveKitService.RemoteUser remoteUser = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _userId));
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
                    // When the user is muted, the off button shows while the window counts down
                    // and hides once it goes negative; for example, 5 seconds is about 300 frames
                    // at 60 fps.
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
