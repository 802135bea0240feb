using Cysharp.Threading.Tasks;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using TMPro;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
    /// <summary>
    /// Top menu of the lobby. The split-type and sorting dropdowns (option index = enum value in
    /// declaration order) are saved to displayInfo and handed to the lobby; the collect-view toggle
    /// is handed to the lobby; the menu button opens the quit-or-log-out dialog. Listeners exist
    /// only while the menu is shown.
    /// </summary>
    public sealed class TopMenuView : SerializedMonoBehaviour
    {
        #region SerializeFields

        [OdinSerialize] private readonly TMP_Dropdown _splitScreenTypeDropdown;
        [OdinSerialize] private readonly TMP_Dropdown _sortingTypeDropdown;
        [OdinSerialize] private readonly Toggle       _collectViewToggle;
        [OdinSerialize] private readonly Button       _menuBtn;

        #endregion

        #region Field

        [Inject] private readonly IObjectResolver                             _objectResolver;
        [Inject] private readonly IRootSavedDataRepository                    _rootSavedDataRepository;
        [Inject] private readonly ClientLobbyVRViewerWorkSubSceneViewObject   _clientLobbyVRViewerWorkSubSceneViewObject;
        [Inject] private readonly ClientQuitOrLogOutMainSceneViewObject       _clientQuitOrLogOutMainSceneViewObject;
        [Inject] private readonly ClientSceneTransitionMainSceneViewObject    _clientSceneTransitionMainSceneViewObject;

        #endregion

        #region Method

        /// <summary>
        /// The controls are set from the saved display info without notify, so showing the menu
        /// saves nothing and changes no view. Collect view always starts off, as the lobby's views
        /// are rebuilt with every user when shown.
        /// </summary>
        public void Show()
        {
            var displayInfo = _rootSavedDataRepository.GetSavedData().displayInfo;

            _splitScreenTypeDropdown.SetValueWithoutNotify((int)displayInfo.splitScreenType);
            _sortingTypeDropdown.SetValueWithoutNotify((int)displayInfo.sortingType);
            _collectViewToggle.SetIsOnWithoutNotify(false);

            _splitScreenTypeDropdown.onValueChanged.AddListener(OnSplitScreenTypeDropdownValueChanged);
            _sortingTypeDropdown.onValueChanged.AddListener(OnSortingTypeDropdownValueChanged);
            _collectViewToggle.onValueChanged.AddListener(OnCollectViewToggleValueChanged);
            _menuBtn.onClick.AddListener(OnMenuBtnClicked);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Safe to call again while hidden; removing a listener that is not there does nothing.
        /// </summary>
        public void Hide()
        {
            _splitScreenTypeDropdown.onValueChanged.RemoveListener(OnSplitScreenTypeDropdownValueChanged);
            _sortingTypeDropdown.onValueChanged.RemoveListener(OnSortingTypeDropdownValueChanged);
            _collectViewToggle.onValueChanged.RemoveListener(OnCollectViewToggleValueChanged);
            _menuBtn.onClick.RemoveListener(OnMenuBtnClicked);

            gameObject.SetActive(false);
        }

        #endregion

        #region Callback

        private void OnSplitScreenTypeDropdownValueChanged(int index)
        {
            var splitScreenType = (SplitScreenType)index;
            var displayInfo = _rootSavedDataRepository.GetSavedData().displayInfo;

            // Switching between the single view and the grid shows the other view afresh with
            // every user, so the collect-view toggle starts over with it.
            if ((displayInfo.splitScreenType is SplitScreenType._1) != (splitScreenType is SplitScreenType._1))
            {
                _collectViewToggle.SetIsOnWithoutNotify(false);
            }

            // Saved before the lobby is told, so views that read the saved display info see the
            // new value.
            displayInfo.splitScreenType = splitScreenType;
            _rootSavedDataRepository.SaveSavedData();

            _clientLobbyVRViewerWorkSubSceneViewObject.OnSplitScreenTypeChanged(splitScreenType);
        }

        private void OnSortingTypeDropdownValueChanged(int index)
        {
            var sortingType = (SortingType)index;

            // Saved first: items that join later are sorted by the saved sorting type.
            _rootSavedDataRepository.GetSavedData().displayInfo.sortingType = sortingType;
            _rootSavedDataRepository.SaveSavedData();

            _clientLobbyVRViewerWorkSubSceneViewObject.OnSortingTypeChanged(sortingType);
        }

        private void OnCollectViewToggleValueChanged(bool isOn)
        {
            _clientLobbyVRViewerWorkSubSceneViewObject.OnCollectViewToggleValueChanged(isOn);
        }

        private void OnMenuBtnClicked()
        {
            _clientQuitOrLogOutMainSceneViewObject.Show(OnQuitOrLogOutResult).Forget();
        }

        /// <summary>
        /// The dialog reports its result after it has hidden. Log out goes back to the title the
        /// way the title enters the lobby: transition cover in, hide the lobby (which leaves the
        /// room), show the title, cover out. Quit ends the program. Cancel and close do nothing.
        /// </summary>
        private void OnQuitOrLogOutResult(ClientQuitOrLogOutMainSceneViewObject.Result result)
        {
            switch (result)
            {
                case ClientQuitOrLogOutMainSceneViewObject.Result.LOG_OUT:
                    _clientSceneTransitionMainSceneViewObject.Show().ContinueWith(() =>
                    {
                        _clientLobbyVRViewerWorkSubSceneViewObject.Hide().ContinueWith(() =>
                        {
                            _objectResolver.Resolve<ClientTitleVRViewerWorkSubSceneViewObject>().Show().ContinueWith(() =>
                            {
                                _clientSceneTransitionMainSceneViewObject.Hide().Forget();
                            }).Forget();
                        }).Forget();
                    }).Forget();
                    break;
                case ClientQuitOrLogOutMainSceneViewObject.Result.QUIT:
                    ApplicationExtensions.SafeQuit();
                    break;
            }
        }

        #endregion
    }
}
