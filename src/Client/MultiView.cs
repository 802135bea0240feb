/*
 * Shows every remote user as an item in a grid and routes each user event to the item with the
 * matching user id. Show destroys the existing items and rebuilds them by replaying each user's
 * current state through the same public handlers. OnUserJoined creates an item when none matches
 * and re-sorts by the saved sorting preference; a destroyed user's item is removed. Double clicks
 * on items are forwarded to the callback given to Show, which Hide clears.
 */
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client {
    public sealed class MultiView : SerializedMonoBehaviour {
        [OdinSerialize] private readonly MultiViewUserItem _userItemPrefab;

        [OdinSerialize] private readonly ScrollRect         _userScrollRect;
        [OdinSerialize] private readonly GridLayoutGroup    _userGridLayoutGroup;

        /// <summary>
        /// After each sort, list order matches sibling order in the grid; AddUserItem appends new
        /// items to the end.
        /// </summary>
        private readonly List<MultiViewUserItem> _userItems = new List<MultiViewUserItem>();
        
        [Inject] private readonly IObjectResolver                 _objectResolver;
        [Inject] private readonly IRootSavedDataRepository        _rootSavedDataRepository;
        [Inject] private readonly ClientVRViewerLiveKitService    _clientVRViewerLiveKitService;

        /// <summary>
        /// Read at click time by each item's handler, so items created during Show before this is
        /// assigned still reach the callback.
        /// </summary>
        private Action<MultiViewUserItem> _onDoubleClicked;
        
        public bool IsShow() {
            // Uses this object's own active flag.
            return gameObject.activeSelf;
        }
        
        public void Show(SplitScreenType splitScreenType, Action<MultiViewUserItem> onDoubleClicked) {
            // Clearing first means the replay below creates exactly one item per listed user.
            RemoveUserItems();

            foreach (var remoteUser in _clientVRViewerLiveKitService.RemoteUsers) {
                OnUserJoined((remoteUser, false));

                if (remoteUser.VideoStream != null) {
                    OnVideoTrackSubscribed(remoteUser);
                    if (remoteUser.VideoStream.Texture != null) {
                        OnVideoTrackTextureReceived((remoteUser, remoteUser.VideoStream.Texture));
                    }
                }

                if (remoteUser.AudioStream != null) {
                    OnAudioTrackSubscribed(remoteUser);
                }

                if (remoteUser.Participant == null) {
                    // A user without a participant is marked left but not destroyed, so the item
                    // stays in the grid in its left state.
                    OnUserLeft((remoteUser, false));
                }
            }

            // The column count comes from the split-screen type, and the view is activated only
            // after the items are built.
            _userGridLayoutGroup.constraintCount = SplitScreen.ConvertSplitScreenTypeToConstraintCount(splitScreenType);
            gameObject.SetActive(true);
            _onDoubleClicked = onDoubleClicked;
        }

        public void Hide() {
            _onDoubleClicked = null;
            gameObject.SetActive(false);
            RemoveUserItems();
        }

        private MultiViewUserItem AddUserItem() {
            // Instantiate bypasses the container, so Inject fills the clone's [Inject] fields by
            // hand.
            var userItem = Instantiate(_userItemPrefab.gameObject, _userScrollRect.content).GetComponent<MultiViewUserItem>();
            _objectResolver.Inject(userItem);
            userItem.OnDoubleClicked += _userItem => _onDoubleClicked?.Invoke(_userItem);
            userItem.gameObject.SetActive(true);
            
            _userItems.Add(userItem);

            return userItem;
        }

        /// <summary>
        /// Removes only the first item with that id; an unknown id does nothing.
        /// </summary>
        private void RemoveUserItem(string userId) {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, userId));
            if (userItem == null) {
                return;
            }
            
            _userItems.Remove(userItem);
            Destroy(userItem.gameObject);
        }
        
        private void RemoveUserItems() {
            // Unity defers Destroy to the end of the frame, but the list is cleared at once, so
            // lookups stop finding these items immediately.
            _userItems.ForEach(_item => Destroy(_item.gameObject));
            _userItems.Clear();
        }

        /// <summary>
        /// Sorts the list, then sets sibling indices in list order so the grid shows the same
        /// order. List.Sort is not stable, so users with equal keys may swap. Other sorting types
        /// leave the order unchanged.
        /// </summary>
        private void SortUserItems(SortingType sortingType) {
            if (sortingType == SortingType.IN_ENTRANCE_ORDER) {
                // SORT BY JOINED AT
                _userItems.Sort((_userItem1, _userItem2) => _userItem1.JoinedAt.CompareTo(_userItem2.JoinedAt));
                
                for (int i = 0; i < _userItems.Count; i++) {
                    _userItems[i].transform.SetSiblingIndex(i);
                }
            }
            else if (sortingType == SortingType.NAME_ASC) {
                // USER NAME ASCENDING
                _userItems.Sort((_userItem1, _userItem2) => _userItem1.Name.CompareTo(_userItem2.Name));
                
                for (int i = 0; i < _userItems.Count; i++) {
                    _userItems[i].transform.SetSiblingIndex(i);
                }
            }
        }

        public void OnSplitScreenTypeChanged(SplitScreenType splitScreenType) {
            _userGridLayoutGroup.constraintCount = SplitScreen.ConvertSplitScreenTypeToConstraintCount(splitScreenType);
        }

        public void OnSortingTypeChanged(SortingType sortingType) {
            SortUserItems(sortingType);
        }

        /// <summary>
        /// Example: items A (selected), B and C. Turning on keeps A, clears its selection and hides
        /// B and C. Turning off shows B and C again unselected and marks A, the only visible item,
        /// as selected, which restores the earlier selection.
        /// </summary>
        public void OnCollectViewToggleValueChanged(bool isOn) {
            if (isOn) {
                _userItems.ForEach(_item => {
                    if (!_item.Selected) {
                        _item.gameObject.SetActive(false);
                    }
                    else {
                        _item.Selected = false;
                    }
                });
            }
            else {
                _userItems.ForEach(_item => {
                    if (!_item.gameObject.activeSelf) {
                        _item.gameObject.SetActive(true);
                        _item.Selected = false;
                    }
                    else {
                        _item.Selected = true;
                    }
                });
            }
        }

        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined) {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser_isRejoined.remoteUser.Id));
            if (userItem == null) {
                userItem = AddUserItem();
            }
            
            userItem.OnUserJoined(remoteUser_isRejoined);

            // Every join re-sorts the whole grid using the sorting type read from saved data.
            SortUserItems(_rootSavedDataRepository.GetSavedData().displayInfo.sortingType);
        }

        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed) {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser_isDestroyed.remoteUser.Id));
            if (userItem == null) {
                return;
            }
            
            userItem.OnUserLeft(remoteUser_isDestroyed);

            // Only destroyed users lose their item; others stay in the grid showing the left
            // state.
            if (remoteUser_isDestroyed.isDestroyed) {
                RemoveUserItem(remoteUser_isDestroyed.remoteUser.Id);
            }
        }

        /// <summary>
        /// This and the following handlers only forward the event; an event for a user without an
        /// item is ignored.
        /// </summary>
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null) {
                return;
            }
            
            userItem.OnVideoTrackSubscribed(remoteUser);
        }

        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser remoteUser, Texture2D texture) _remoteUser_texture) {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, _remoteUser_texture.remoteUser.Id));
            if (userItem == null) {
                return;
            }
            
            userItem.OnVideoTrackTextureReceived(_remoteUser_texture);
        }

        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null) {
                return;
            }
            
            userItem.OnVideoTrackUnsubscribed(remoteUser);
        }

        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null) {
                return;
            }
            
            userItem.OnAudioTrackSubscribed(remoteUser);
        }

        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null) {
                return;
            }
            
            userItem.OnAudioTrackUnsubscribed(remoteUser);
        }
    }
}
