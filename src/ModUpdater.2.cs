/*
 * Checks for a newer version of the mod and, if the player agrees, downloads a zip, extracts one
 * DLL into the game folder and offers a restart. Start reads the embedded version, builds the
 * update UI from an asset bundle, wires its buttons and runs FetchForUpdates, which also reruns on
 * returning to the "Menu" scene. StartDownload runs a coroutine that reports through four events.
 * OnEnable subscribes the UI handlers to them, and since Unity calls OnEnable before Start they
 * are in place before any download. Progress, completion, extraction and errors each move the
 * player between the hidden popups that Start found by name.
 */
using SemVersion;
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static ScheduleDedicatedServerClientMod.DalviraServerMenu;

namespace ScheduleDedicatedServerClientMod.Repeat2 {
    public class ModUpdater : MonoBehaviour {
        public string downloadUrl = "https://www.clientmod-updates.example/static/SyteRia.zip";
        /// <summary>
        /// Static and empty until Start reads the embedded "Version" file; IsVersionNewer returns
        /// false while it is empty.
        /// </summary>
        public static string CURRENT_VERSION = "";
        public GameObject updateMenu;
        public string targetFileName = "SyteRia.dll";

        private string downloadPath;
        private string extractPath;


        public GameObject NewUpdateAvailable;
        public GameObject ConfirmPopup;
        public GameObject DownloadProgressPopup;
        public GameObject DownloadedPopup;
        public GameObject DownloadError;

        public Slider DownloadProgress;
        public event Action<float> OnProgressUpdated;
        public event Action OnDownloadComplete;
        public event Action<string> OnExtractionComplete;
        public event Action<string> OnError;

        private void Start() {
            CURRENT_VERSION = System.Text.Encoding.UTF8.GetString(DalviraServerMenu.GetEmbeddedFile("Version"));
            Text changelogTitle = DalviraServerMenu.FindGOByName(DalviraServerMenu.Instance.SettingsPage, "Changelog").transform.Find("Title").GetComponent<Text>();
            changelogTitle.text = $"Changelog v{CURRENT_VERSION}";
            Debug.Log("SDSUpdate Current version: " + CURRENT_VERSION);

            downloadPath = Path.Combine(Application.temporaryCachePath, "ScheduleModUpdate.zip");
            // Combine gives a path ending in a separator, and GetDirectoryName drops only that
            // trailing empty segment. So "Game/Game_Data" becomes "Game/Game_Data/..", the folder
            // that holds the data folder, and the DLL is written there.
            extractPath = Path.GetDirectoryName(Path.Combine(Application.dataPath, "../"));

            SceneManager.activeSceneChanged += SceneManager_activeSceneChanged;

            GameObject updateUI = DalviraServerMenu.Instance.assetBundle.LoadAsset<GameObject>("UpdateChecker");
            updateMenu = Instantiate(updateUI, transform);

            NewUpdateAvailable = updateMenu.transform.Find("BGRound").gameObject;
            ConfirmPopup = updateMenu.transform.Find("UpdateConfirm").gameObject;
            DownloadProgressPopup = updateMenu.transform.Find("UpdateProgress").gameObject;
            DownloadProgress = DownloadProgressPopup.GetComponentInChildren<Slider>();
            DownloadedPopup = updateMenu.transform.Find("UpdateDone").gameObject;
            DownloadError = updateMenu.transform.Find("UpdateError").gameObject;

            // All five popups start hidden; FetchForUpdates and the button handlers show them one
            // at a time.
            DalviraServerMenu.HideUI(NewUpdateAvailable.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadedPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>(), true, 0.1f);

            DalviraServerMenu.FindGOByName(NewUpdateAvailable, "OpenDlSite").GetComponent<Button>().onClick.AddListener(() => Application.OpenURL("https://www.clientmod-updates.example"));
            DalviraServerMenu.FindGOByName(NewUpdateAvailable, "AutoUpdate").GetComponent<Button>().onClick.AddListener(() => DalviraServerMenu.ShowUI(ConfirmPopup.GetComponent<CanvasGroup>(), false, 0.1f));

            DalviraServerMenu.FindGOByName(ConfirmPopup, "NoCancel").GetComponent<Button>().onClick.AddListener(() => DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>(), false, 0.1f));
            DalviraServerMenu.FindGOByName(ConfirmPopup, "YesDownload").GetComponent<Button>().onClick.AddListener(async () => {
                DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>(), false, 0.1f);
                DalviraServerMenu.ShowUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), false, 0.1f);
                // Waits 100 ms after swapping the popups before the download begins.
                await Task.Delay(100);
                StartDownload();

            });

            DalviraServerMenu.FindGOByName(DownloadedPopup, "Restart").GetComponent<Button>().onClick.AddListener(async () => {
                System.Diagnostics.Process.Start("steam://run/" + ScheduleDedicatedServerClientMod.ServerManager.SteamAppId);
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            });
            DalviraServerMenu.FindGOByName(DownloadedPopup, "Close").GetComponent<Button>().onClick.AddListener(async () => {
                DalviraServerMenu.HideUI(DownloadedPopup.GetComponent<CanvasGroup>(), false, 0.1f);
            });

            DalviraServerMenu.FindGOByName(DownloadError, "Close").GetComponent<Button>().onClick.AddListener(async () => {
                DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>(), false, 0.1f);
            });
            DalviraServerMenu.FindGOByName(DownloadError, "OpenDlSite").GetComponent<Button>().onClick.AddListener(async () => {
                DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>(), false, 0.1f);
                Application.OpenURL("https://www.clientmod-updates.example");
            });


            FetchForUpdates();
        }

        private void SceneManager_activeSceneChanged(Scene From, Scene To) {
            // Rechecks only on entering "Menu" when no object named "DalviraButton" exists; moving
            // to any other scene hides the update notice.
            if (To.name == "Menu" && !GameObject.Find("DalviraButton")) FetchForUpdates();
            if (To.name != "Menu" && updateMenu.activeSelf) DalviraServerMenu.HideUI(NewUpdateAvailable.GetComponent<CanvasGroup>(), true, 0.1f);
        }

        public async void FetchForUpdates() {
            string latestVersion = await CheckLatestVersion("https://clientmod-updates.example/static/clientmodversion.txt");
            // An empty result means the check failed or timed out, and it counts as no update.
            bool newUpdate = latestVersion != "" && IsVersionNewer(CURRENT_VERSION, latestVersion);
            Debug.Log("SDSUpdate Latest version: " + latestVersion);
            // The whole update UI stays inactive unless a newer version was found.
            updateMenu.SetActive(newUpdate);
            Debug.Log("SDSUpdate: New Update Available: " + newUpdate);
            if (newUpdate) DalviraServerMenu.ShowUI(NewUpdateAvailable.GetComponent<CanvasGroup>(), false, 0.1f);
        }


        public static async Task<string> CheckLatestVersion(string url) {
            // An "Unknown", null or blank URL returns "" without sending a request.
            if (url != "Unknown" && !string.IsNullOrWhiteSpace(url)) {
                DateTime start = DateTime.Now;
                using (UnityWebRequest www = UnityWebRequest.Get(url)) {
                    www.certificateHandler = new HttpCertHandler();
                    www.SendWebRequest();
                    bool timedOut = false;
                    // SendWebRequest is not awaited; this loop polls every millisecond until the
                    // result is Success or 10 seconds have passed since start.
                    while (!timedOut && www.result != UnityWebRequest.Result.Success) {
                        if (start.AddSeconds(10) <= DateTime.Now) timedOut = true;
                        await Task.Delay(1);
                    }

                    if (www.result == UnityWebRequest.Result.Success && string.IsNullOrEmpty(www.error)) {
                        // Returns the body text as is; FetchForUpdates parses it as a version
                        // string.
                        return www.downloadHandler.text;
                    }
                }
                return "";
            }
            return "";
        }

        /// <summary>
        /// Compares two semantic versions: "1.2.0" against "1.3.0" gives true, while equal versions
        /// or an older target give false. Empty or unparsable input gives false instead of
        /// throwing.
        /// </summary>
        public static bool IsVersionNewer(string baseVersion, string targetVersion) {
            if (string.IsNullOrEmpty(baseVersion) || string.IsNullOrEmpty(targetVersion))
                return false;

            try {
                SemanticVersion current = SemanticVersion.Parse(baseVersion);
                SemanticVersion target = SemanticVersion.Parse(targetVersion);
                return target > current;
            } catch (Exception) {
                return false;
            }
        }

        public void StartDownload() {
            StartCoroutine(DownloadZipFile());
        }

        private System.Collections.IEnumerator DownloadZipFile() {
            using UnityWebRequest request = UnityWebRequest.Get(downloadUrl);
            // DownloadHandlerFile writes the body straight into the zip in the temporary cache
            // rather than holding it in memory.
            request.downloadHandler = new DownloadHandlerFile(downloadPath);

            request.SendWebRequest();

            while (!request.isDone) {
                // Raises progress once per frame as a value from 0 to 1, which UpdateProgressUI
                // shows as a percentage.
                OnProgressUpdated?.Invoke(request.downloadProgress);
                yield return null;
            }

            if (request.result != UnityWebRequest.Result.Success) {
                // A failed request raises OnError, with "" when Unity gives no error text, and
                // skips extraction.
                OnError?.Invoke(request.error ?? "");
            } else {
                OnDownloadComplete?.Invoke();
                try {
                    ExtractDllFile();
                } catch (Exception ex) {
                    OnError?.Invoke("Extract error: " + ex.Message);
                }
            }
        }
        public void ExtractDllFile() {
            try {
                using (Stream fileStream = File.OpenRead(downloadPath))
                using (var zipStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(fileStream)) {
                    ICSharpCode.SharpZipLib.Zip.ZipEntry entry;
                    while ((entry = zipStream.GetNextEntry()) != null) {
                        // Matches the entry's full name exactly, so only a DLL with this exact
                        // name at the archive root is taken. The first match is used.
                        if (entry.Name.Equals(targetFileName)) {
                            byte[] buffer = new byte[4096];
                            // Create file stream to write DLL with same name in destination folder
                            using (FileStream extractFileStream = File.Create(Path.Combine(extractPath, targetFileName))) {
                                int bytesRead;
                                // After GetNextEntry, reading the zip stream returns only that
                                // entry's decompressed bytes, copied here in 4096-byte chunks.
                                while ((bytesRead = zipStream.Read(buffer, 0, buffer.Length)) > 0) {
                                    extractFileStream.Write(buffer, 0, bytesRead);
                                }
                            }
                            OnExtractionComplete?.Invoke(Path.Combine(extractPath, targetFileName));
                            return; // Stop early since we found the DLL
                        }
                    }
                }
            } catch (Exception ex) {
                OnError?.Invoke("Extract error: " + ex.Message);
                return;
            }
            // Reached only when every entry was read without a match.
            OnError?.Invoke("File " + targetFileName + " not found in archive.");
        }

        public void UpdateProgressUI(float progress) {
            Debug.Log($"SDSUpdate Download Progress: {progress * 100}%");
            // Example: progress 0.456 gives slider value 45 and label "45%"; at 0 the label stays
            // blank.
            DownloadProgress.value = (int)(progress * 100f);
            DownloadProgress.GetComponentInChildren<Text>().text = DownloadProgress.value == 0 ? "" : $"{(int)(progress * 100f)}%";
        }

        public void OnDownloadFinished() {
            Debug.Log("SDSUpdate Download completed successfully!");
            DownloadProgress.value = 100;
            DownloadProgress.GetComponentInChildren<Text>().text = "Extracting mod...";
        }

        public async void OnFileExtracted(string path) {
            Debug.Log("SDSUpdate File extracted to: " + path);
            // A short pause before swapping the progress popup for the finished one.
            await Task.Delay(300);
            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), false, 0.1f);
            DalviraServerMenu.ShowUI(DownloadedPopup.GetComponent<CanvasGroup>(), false, 0.1f);
        }

        public void HandleError(string errorMessage) {
            Debug.LogError("SDSUpdate Error: " + errorMessage);
            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), false, 0.1f);
            DalviraServerMenu.ShowUI(DownloadError.GetComponent<CanvasGroup>(), false, 0.1f);
            // Shows the error text under a fixed heading in the child named "Text (Legacy)".
            DownloadError.transform.Find("Text (Legacy)").GetComponent<Text>().text = "An error occured when downloading the update.\n" + errorMessage;
        }

        private void OnEnable() {
            OnProgressUpdated += UpdateProgressUI;
            OnDownloadComplete += OnDownloadFinished;
            OnExtractionComplete += OnFileExtracted;
            OnError += HandleError;
        }

        /// <summary>
        /// Unsubscribing mirrors OnEnable, so a disabled or destroyed updater receives no further
        /// events.
        /// </summary>
        private void OnDisable() {
            OnProgressUpdated -= UpdateProgressUI;
            OnDownloadComplete -= OnDownloadFinished;
            OnExtractionComplete -= OnFileExtracted;
            OnError -= HandleError;
        }
    }
}
