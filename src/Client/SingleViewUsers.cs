using Sirenix.OdinInspector;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
    /// <summary>
    /// User list of the single view, with one item per user Id, kept in order by the saved sorting
    /// type. A single click on an item is reported through OnSelected; double clicks do nothing
    /// here.
    /// </summary>
    public sealed class SingleViewUsers : SerializedMonoBehaviour
    {
        #region SerializeFields

        [OdinSerialize] private readonly MultiViewUserItem _userItemPrefab;
        [OdinSerialize] private readonly ScrollRect        _userScrollRect;

        #endregion

        #region Field

        private readonly List<MultiViewUserItem> _userItems = new List<MultiViewUserItem>();

        [Inject] private readonly IObjectResolver              _objectResolver;
        [Inject] private readonly IRootSavedDataRepository     _rootSavedDataRepository;
        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;

        /// <summary>
        /// Raised when a single click changes an item's selection, with the item and its new
        /// selected state. Clear does not remove the listeners.
        /// </summary>
        public Action<MultiViewUserItem, bool> OnSelected;

        #endregion

        #region Method

        /// <summary>
        /// Rebuilds the list from the service state by replaying the live events, as MultiView.Show
        /// does. A user with no Participant is marked as left last, after its streams are applied.
        /// </summary>
        public void Initialize()
        {
            RemoveUserItems();

            foreach (var remoteUser in _clientVRViewerLiveKitService.RemoteUsers)
            {
                OnUserJoined((remoteUser, false));

                if (remoteUser.VideoStream != null)
                {
                    OnVideoTrackSubscribed(remoteUser);
                    if (remoteUser.VideoStream.Texture != null)
                    {
                        OnVideoTrackTextureReceived((remoteUser, remoteUser.VideoStream.Texture));
                    }
                }

                if (remoteUser.AudioStream != null)
                {
                    OnAudioTrackSubscribed(remoteUser);
                }

                if (remoteUser.Participant == null)
                {
                    OnUserLeft((remoteUser, false));
                }
            }
        }

        public void Clear()
        {
            RemoveUserItems();
        }

        private MultiViewUserItem AddUserItem()
        {
            var userItem = Instantiate(_userItemPrefab.gameObject, _userScrollRect.content).GetComponent<MultiViewUserItem>();
            _objectResolver.Inject(userItem);
            // The lambda reads OnSelected at invoke time, so listeners added after the item was
            // created still hear its clicks.
            userItem.OnSelectionChanged += (_userItem, _isSelected) => OnSelected?.Invoke(_userItem, _isSelected);
            userItem.gameObject.SetActive(true);

            _userItems.Add(userItem);

            return userItem;
        }

        private void RemoveUserItem(string userId)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, userId));
            if (userItem == null)
            {
                return;
            }

            _userItems.Remove(userItem);
            Destroy(userItem.gameObject);
        }

        private void RemoveUserItems()
        {
            _userItems.ForEach(_item => Destroy(_item.gameObject));
            _userItems.Clear();
        }

        private void SortUserItems(SortingType sortingType)
        {
            if (sortingType == SortingType.IN_ENTRANCE_ORDER)
            {
                // SORT BY JOINED AT
                _userItems.Sort((_userItem1, _userItem2) => _userItem1.JoinedAt.CompareTo(_userItem2.JoinedAt));
            }
            else if (sortingType == SortingType.NAME_ASC)
            {
                // USER NAME ASCENDING
                _userItems.Sort((_userItem1, _userItem2) => _userItem1.Name.CompareTo(_userItem2.Name));
            }

            for (int i = 0; i < _userItems.Count; i++)
            {
                _userItems[i].transform.SetSiblingIndex(i);
            }
        }

        #endregion

        #region Callback

        public void OnSortingTypeChanged(SortingType sortingType)
        {
            SortUserItems(sortingType);
        }

        /// <summary>
        /// Same rule as MultiView: on, only the selected items stay visible and their selection is
        /// cleared; off, hidden items return unselected and the items that were visible become
        /// selected again.
        /// </summary>
        public void OnCollectViewToggleValueChanged(bool isOn)
        {
            if (isOn)
            {
                _userItems.ForEach(_item =>
                {
                    if (!_item.Selected)
                    {
                        _item.gameObject.SetActive(false);
                    }
                    else
                    {
                        _item.Selected = false;
                    }
                });
            }
            else
            {
                _userItems.ForEach(_item =>
                {
                    if (!_item.gameObject.activeSelf)
                    {
                        _item.gameObject.SetActive(true);
                        _item.Selected = false;
                    }
                    else
                    {
                        _item.Selected = true;
                    }
                });
            }
        }

        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser_isRejoined.remoteUser.Id));
            // A rejoin reuses the existing item by Id, so one user never gets two rows.
            if (userItem == null)
            {
                userItem = AddUserItem();
            }

            userItem.OnUserJoined(remoteUser_isRejoined);

            SortUserItems(_rootSavedDataRepository.GetSavedData().displayInfo.sortingType);
        }

        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser_isDestroyed.remoteUser.Id));
            if (userItem == null)
            {
                return;
            }

            userItem.OnUserLeft(remoteUser_isDestroyed);

            // A user who leaves keeps a row (keep-remote-users mode), so a rejoin can reuse it.
            // Only a destroyed user loses the item.
            if (remoteUser_isDestroyed.isDestroyed)
            {
                RemoveUserItem(remoteUser_isDestroyed.remoteUser.Id);
            }
        }

        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null)
            {
                return;
            }

            userItem.OnVideoTrackSubscribed(remoteUser);
        }

        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser remoteUser, Texture2D texture) remoteUser_texture)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser_texture.remoteUser.Id));
            if (userItem == null)
            {
                return;
            }

            userItem.OnVideoTrackTextureReceived(remoteUser_texture);
        }

        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null)
            {
                return;
            }

            userItem.OnVideoTrackUnsubscribed(remoteUser);
        }

        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null)
            {
                return;
            }

            userItem.OnAudioTrackSubscribed(remoteUser);
        }

        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null)
            {
                return;
            }

            userItem.OnAudioTrackUnsubscribed(remoteUser);
        }

        #endregion
    }
}
