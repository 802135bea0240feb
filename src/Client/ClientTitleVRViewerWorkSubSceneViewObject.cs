/*
 * Drives the VR viewer title screen. When initialized, it starts a version check that downloads a
 * JSON list of patch versions. If the newest entry is above Application.version, it asks the user
 * to download, and on confirmation launches an external patcher with that entry and quits the app.
 * The quit, option and enter buttons and the auto-enter toggle are wired while the view is showing
 * and unwired while it is hiding. Enter first checks that saved server info is valid for the
 * current connection mode, then hands off to the lobby view behind a transition overlay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using R3;
using Sirenix.Serialization;
using TMPro;
using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
    public sealed class ClientTitleVRViewerWorkSubSceneViewObject : ViewObjectBase
    {
        [OdinSerialize] private readonly Button _quitBtn;
        [OdinSerialize] private readonly Button _optionBtn;
        [OdinSerialize] private readonly Button _enterBtn;
        [OdinSerialize] private readonly Toggle _autoEnterToggle;
        [OdinSerialize] private readonly TMP_Text _versionText;

        [Inject] private readonly IObjectResolver _objectResolver;
        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject] private readonly ClientMessageBoxMainSceneViewObject _clientMessageBoxMainSceneViewObject;
        [Inject] private readonly ClientCircleProgressMainSceneViewObject _clientCircleProgressMainSceneViewObject;
        [Inject] private readonly ClientSceneTransitionMainSceneViewObject _clientSceneTransitionMainSceneViewObject;
        [Inject] private readonly ClientServerOptionVRViewerWorkSubSceneViewObject
            _clientServerOptionVRViewerWorkSubSceneViewObject;
        [Inject] private readonly ClientQuitMainSceneViewObject _clientQuitMainSceneViewObject;

        /// <summary>
        /// Read from the environment on every access, falling back to the fixed URL when the
        /// variable is unset.
        /// </summary>
        private static string VERSION_CHECK_URL => Environment.GetEnvironmentVariable("VERSION_CHECK_URL") ?? "https://patch-storage.example/cl_mirror_vr_patcher/vr_viewer_config.json";
        /// <summary>
        /// This is a relative path, which Path.GetFullPath resolves against the process's current
        /// directory, so the patcher is looked up one level above it.
        /// </summary>
        private static readonly string PATCHER = "../cl_mirror_vr_patcher.exe";

        private async UniTask CheckVersion(CancellationToken cancellationToken)
        {
            // The progress indicator is shown first, and the finally block hides it on every exit
            // path, including the early returns.
            await _clientCircleProgressMainSceneViewObject.Show("Check Version...");

            try
            {
                using var request = new UnityWebRequest(VERSION_CHECK_URL);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                // The request is abandoned after 2 seconds or on cancellation. A timeout surfaces
                // as an exception that gets logged below, while a cancellation is not logged.
                await request.SendWebRequest()
                    .ToUniTask()
                    .AttachExternalCancellation(cancellationToken)
                    .Timeout(TimeSpan.FromSeconds(2));

                // A non-successful request ends the check quietly, without prompting.
                if (request.result != UnityWebRequest.Result.Success)
                    return;

                // If the body is the JSON literal null, patchVersions is null and the next line
                // throws; the catch block then logs that as a failed check.
                var patchVersions = JsonConvert.DeserializeObject<PatchVersions>(request.downloadHandler.text);

                // 버전 비교는 직접 파싱
                patchVersions.versions.Sort((a, b) => CompareVersion(a.version, b.version));
                // After the ascending sort the last entry is the highest version. An empty list
                // gives null and ends the check.
                var latestVersion = patchVersions.versions.LastOrDefault();
                if (latestVersion == null)
                    return;

                // The prompt appears only when the running version is lower. For example, "1.2.9"
                // against "1.10.0" compares 2 < 10 at the second part and returns -1.
                if (CompareVersion(Application.version, latestVersion.version) < 0)
                {
                    // The three localized strings load one after another, and the dialog opens
                    // only after all have arrived. The chain is fire-and-forget, so the finally
                    // block hides the progress indicator without waiting for the dialog.
                    LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "NEW_VERSION_AVAILABLE")
                        .ToUniTask().ContinueWith(_localizedStringMessage =>
                    {
                        LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "BUTTON_CANCEL")
                            .ToUniTask().ContinueWith(_localizedStringCancelBtn =>
                        {
                            LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "BUTTON_DOWNLOAD")
                                .ToUniTask().ContinueWith(_localizedStringDownloadBtn =>
                            {
                                _clientMessageBoxMainSceneViewObject.ShowTwoButton(_localizedStringMessage, _localizedStringCancelBtn, _localizedStringDownloadBtn, _result =>
                                {
                                    // ACTION corresponds to the third label passed in, the
                                    // download button. Cancel does nothing.
                                    if (_result == ClientMessageBoxMainSceneViewObject.Result.ACTION)
                                    {
                                        string fullPath = Path.GetFullPath(PATCHER);
                                        var jsonString = JsonConvert.SerializeObject(latestVersion);
                                        // The chosen entry is passed as base64 of its JSON, so it
                                        // travels as a single command-line argument with no quotes
                                        // or spaces to escape.
                                        var base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
                
                                        // Any running process with the same file name is killed
                                        // first, so only the freshly started patcher runs.
                                        ForceKillExistingProcesses(fullPath);
                                
                                        ProcessStartInfo startInfo = new ProcessStartInfo();
                                        startInfo.FileName = fullPath;
                                        startInfo.Arguments = base64String ?? "";
                                        startInfo.UseShellExecute = false;
                                        startInfo.CreateNoWindow = true;
                                        startInfo.RedirectStandardOutput = true;
                                        startInfo.RedirectStandardError = true;
                                        // The patcher runs from its own folder rather than the
                                        // app's current directory.
                                        startInfo.WorkingDirectory = Path.GetDirectoryName(fullPath);

                                        var patcherProcess = new Process();
                                        patcherProcess.StartInfo = startInfo;
                                        patcherProcess.EnableRaisingEvents = true;
                                        patcherProcess.Start();
                                    
                                        // The app quits right after starting the patcher and does
                                        // not wait for it to finish.
                                        ApplicationExtensions.SafeQuit();
                                    }
                                }).Forget();
                            }).Forget();
                        }).Forget();
                    }).Forget();
                }
            }
            catch (Exception ex)
            {
                // Cancellation ends the check silently; every other exception is logged with its
                // message.
                if (ex is not OperationCanceledException)
                {
                    UnityEngine.Debug.LogError($"failed to check version\n[error : {ex.Message}]");
                }
            }
            finally
            {
                try
                {
                    // A failure while hiding is swallowed so the finally block never throws out of
                    // the check.
                    await _clientCircleProgressMainSceneViewObject.Hide();
                }
                catch
                {
                    // ignored
                }
            }
        }
        
        /// <summary>
        /// 시맨틱 버저닝 버전 비교 (major.minor.patch 형식)
        /// </summary>
        /// <param name="versionA">첫 번째 버전</param>
        /// <param name="versionB">두 번째 버전</param>
        /// <returns>versionA < versionB면 -1, versionA > versionB면 1, 같으면 0</returns>
        private int CompareVersion(string versionA, string versionB)
        {
            if (string.IsNullOrEmpty(versionA) && string.IsNullOrEmpty(versionB))
                return 0;

            if (string.IsNullOrEmpty(versionA))
                return -1;

            if (string.IsNullOrEmpty(versionB))
                return 1;

            string[] partsA = versionA.Split('.');
            string[] partsB = versionB.Split('.');

            // Missing or non-numeric parts count as 0. So "1.2" equals "1.2.0", "1.2.x" equals
            // "1.2.0", and "1.10" is greater than "1.9" because each part is compared as a number.
            int maxLength = Math.Max(partsA.Length, partsB.Length);

            for (int i = 0; i < maxLength; i++)
            {
                int numA = i < partsA.Length && int.TryParse(partsA[i], out int a) ? a : 0;
                int numB = i < partsB.Length && int.TryParse(partsB[i], out int b) ? b : 0;

                if (numA < numB)
                    return -1;
                if (numA > numB)
                    return 1;
            }

            return 0;
        }
        
        /// <summary>
        /// Matches processes by file name without extension. Kill failures are ignored, and every
        /// returned Process handle is disposed either way.
        /// </summary>
        private void ForceKillExistingProcesses(string path)
        {
            var filename = Path.GetFileNameWithoutExtension(path);
            var processes = Process.GetProcessesByName(filename);
            if (processes.Length > 0)
            {
                foreach (var oldProc in processes)
                {
                    try
                    {
                        oldProc.Kill();
                    }
                    catch
                    {
                        // ignored
                    }
                    finally
                    {
                        oldProc.Dispose();
                    }
                }
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Listeners are added on SHOWING and removed on HIDING, so clicks are handled only
            // while the view is shown and each show cycle adds them once.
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
            
            // The version check starts once per initialization, and _runCTS can cancel it.
            CheckVersion(_runCTS.Token).Forget();
        }

        private void OnShowing()
        {
            // Setting the toggle without notification keeps the restored value from firing
            // OnAutoEnterToggleValueChanged and saving again.
            _autoEnterToggle.SetIsOnWithoutNotify(_rootSavedDataRepository.GetSavedData().autoEnter);
            _versionText.text = $"V{Application.version}";

            _quitBtn.onClick.AddListener(OnQuitBtnClicked);
            _optionBtn.onClick.AddListener(OnOptionBtnClicked);
            _enterBtn.onClick.AddListener(OnEnterBtnClicked);
            _autoEnterToggle.onValueChanged.AddListener(OnAutoEnterToggleValueChanged);
        }

        private void OnHiding()
        {
            _quitBtn.onClick.RemoveListener(OnQuitBtnClicked);
            _optionBtn.onClick.RemoveListener(OnOptionBtnClicked);
            _enterBtn.onClick.RemoveListener(OnEnterBtnClicked);
            _autoEnterToggle.onValueChanged.RemoveListener(OnAutoEnterToggleValueChanged);
        }

        private void OnQuitBtnClicked()
        {
            _clientQuitMainSceneViewObject.Show(_runCTS.Token).Forget();
        }

        private void OnOptionBtnClicked()
        {
            _clientServerOptionVRViewerWorkSubSceneViewObject.Show().Forget();
        }

        private void OnEnterBtnClicked()
        {
            var savedData = _rootSavedDataRepository.GetSavedData();
            // Only the info for the currently selected mode is checked. If it is invalid, the user
            // is offered the server option view instead of entering.
            if ((savedData.connectionMode == ConnectionMode.ONLINE && savedData.onlineInfo.IsValidInfo() == false) ||
                (savedData.connectionMode == ConnectionMode.OFFLINE && savedData.offlineInfo.IsValidInfo() == false))
            {
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "NOT_SETUP_SERVER_INFO")
                    .ToUniTask().ContinueWith(_localizedStringMessage =>
                    {
                        LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", "BUTTON_CANCEL")
                            .ToUniTask().ContinueWith(_localizedStringCancelBtn =>
                            {
                                LocalizationSettings.StringDatabase
                                    .GetLocalizedStringAsync("LanguageTable", "BUTTON_SETUP_SERVER_INFO")
                                    .ToUniTask().ContinueWith(_localizedStringSetupServerInfoBtn =>
                                    {
                                        _clientMessageBoxMainSceneViewObject.ShowTwoButton(
                                            _localizedStringMessage, _localizedStringCancelBtn,
                                            _localizedStringSetupServerInfoBtn, _result =>
                                            {
                                                if (_result == ClientMessageBoxMainSceneViewObject.Result.ACTION)
                                                {
                                                    _clientServerOptionVRViewerWorkSubSceneViewObject.Show()
                                                        .Forget();
                                                }
                                            }
                                        ).Forget();
                                    }).Forget();
                            }).Forget();
                    }).Forget();
                // Returning here keeps the scene transition from starting while server info is
                // unset.
                return;
            }
            
            // Each step waits for the previous one: overlay shown, this view hidden, lobby shown,
            // overlay hidden. The view swap therefore happens behind the overlay. The lobby view
            // is resolved from the container at click time.
            _clientSceneTransitionMainSceneViewObject.Show().ContinueWith(() =>
            {
                Hide().ContinueWith(() =>
                {
                    _objectResolver.Resolve<ClientLobbyVRViewerWorkSubSceneViewObject>().Show().ContinueWith(() =>
                    {
                        _clientSceneTransitionMainSceneViewObject.Hide().Forget();
                    }).Forget();
                }).Forget();
            }).Forget();
        }

        private void OnAutoEnterToggleValueChanged(bool isOn)
        {
            // The shared saved-data object is changed in place and written out at once, so the
            // setting persists even if the app quits right after.
            _rootSavedDataRepository.GetSavedData().autoEnter = isOn;
            _rootSavedDataRepository.SaveSavedData();
        }
    }
}
