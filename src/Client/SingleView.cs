/*
 * Combines a user list and a large selected-user pane. Every LiveKit event it receives goes to the
 * list first and then to the pane, and selecting a tile in the list shows that user in the pane.
 * Show wires up selection and fills the list, and Hide clears both.
 */
using LiveKit;
using LiveKit.Proto;
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using TMPro;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using VContainer;
using UnityEngine.EventSystems;

namespace Telbenix.Client
{
    public sealed class SingleView : SerializedMonoBehaviour
    {
        [OdinSerialize] private readonly SingleViewUsers users;
        [OdinSerialize] private readonly SingleViewSelectedUser selectedUser;
        
        /// <summary>
        /// Reports the object's own active flag, not whether it is active in the hierarchy.
        /// </summary>
        public bool IsShow()
        {
            return gameObject.activeSelf;
        }

        public void Show()
        {
            // The handler is set, not added, so repeated shows still run it once per selection.
            users.OnSelected = (_selectedUserItem, _isSelected) =>
            {
                // Only a selection switches the pane; deselecting a tile leaves the pane showing
                // that user.
                if (_isSelected)
                {
                    selectedUser.SelectUser(_selectedUserItem.UserId);
                }
            };

            // Initialize runs before activation, so the list is ready when the view appears.
            users.Initialize();
            
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            // The view is deactivated first and then both parts are cleared, leaving the pane with
            // no user, so a later Show starts from an empty pane.
            gameObject.SetActive(false);

            selectedUser.Clear();
            users.Clear();
        }

        /// <summary>
        /// Sorting and collect-view changes affect only the list, not the pane.
        /// </summary>
        public void OnSortingTypeChanged(SortingType sortingType)
        {
            users.OnSortingTypeChanged(sortingType);
        }
        
        public void OnCollectViewToggleValueChanged(bool isOn)
        {
            users.OnCollectViewToggleValueChanged(isOn);
        }
        
        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined)
        {
            // Each relay forwards the same event unchanged; the pane ignores events for users
            // other than the one it shows.
            users.OnUserJoined(remoteUser_isRejoined);
            selectedUser.OnUserJoined(remoteUser_isRejoined);
        }

        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed)
        {
            users.OnUserLeft(remoteUser_isDestroyed);
            selectedUser.OnUserLeft(remoteUser_isDestroyed);
        }
        
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            users.OnVideoTrackSubscribed(remoteUser);
            selectedUser.OnVideoTrackSubscribed(remoteUser);
        }

        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser remoteUser, Texture2D texture) remoteUser_texture)
        {
            users.OnVideoTrackTextureReceived(remoteUser_texture);
            selectedUser.OnVideoTrackTextureReceived(remoteUser_texture);
        }
        
        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            users.OnVideoTrackUnsubscribed(remoteUser);
            selectedUser.OnVideoTrackUnsubscribed(remoteUser);
        }

        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            users.OnAudioTrackSubscribed(remoteUser);
            selectedUser.OnAudioTrackSubscribed(remoteUser);
        }
        
        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            users.OnAudioTrackUnsubscribed(remoteUser);
            selectedUser.OnAudioTrackUnsubscribed(remoteUser);
        }
    }
}
