/*
 * Checks a remote text file for a newer mod version. On the player's request it downloads a zip,
 * extracts one DLL from it and offers to relaunch the game. Start reads the embedded version,
 * builds the update popups from the asset bundle, wires their buttons and runs the first check;
 * later checks run when the Menu scene becomes active. The download runs as a coroutine that
 * raises OnProgressUpdated, OnDownloadComplete, OnExtractionComplete and OnError. The handlers
 * that switch between the notice, confirm, progress, done and error popups are attached in
 * OnEnable and detached in OnDisable.
 */
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using SemVersion;
using Steamworks;
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ScheduleDedicatedServerClientMod.Repeat3
{
    public class ModUpdater : MonoBehaviour
    {
        /// <summary>
        /// Stays empty until Start reads the embedded Version file, and IsVersionNewer returns
        /// false for an empty base, so no update is offered before then.
        /// </summary>
        public static string CURRENT_VERSION = "";

        public GameObject updateMenu;
        public string downloadUrl = "https://www.modhub.example/static/SyteRia.zip";
        public string targetFileName = "SyteRia.dll";
        /// <summary>
        /// Set in Start: DownloadZipFile writes the zip here, and ExtractDllFile reads it back from
        /// here.
        /// </summary>
        private string downloadPath;
        /// <summary>
        /// The folder the DLL is written into, set in Start to the folder above
        /// Application.dataPath.
        /// </summary>
        private string extractPath;

        public GameObject NewUpdateAvailable;
        public GameObject ConfirmPopup;
        public GameObject DownloadProgressPopup;
        public GameObject DownloadedPopup;
        public GameObject DownloadError;
        public Slider DownloadProgress;

        // Events
        public event Action<float> OnProgressUpdated;
        public event Action OnDownloadComplete;
        public event Action<string> OnExtractionComplete;
        public event Action<string> OnError;

        private void Start()
        {
            // Must run before FetchForUpdates at the end of Start, since that comparison uses this
            // value.
            CURRENT_VERSION = Encoding.UTF8.GetString(DalviraServerMenu.GetEmbeddedFile("Version"));
            var changelogTitle = DalviraServerMenu.FindGOByName(DalviraServerMenu.Instance.SettingsPage, "Changelog").transform.Find("Title").GetComponent<Text>();
            changelogTitle.text = "Changelog v" + CURRENT_VERSION;
            downloadPath = Path.Combine(Application.temporaryCachePath, "ScheduleModUpdate.zip");
            // Combining with "../" and then taking the directory name gives dataPath/.., which is
            // the folder holding the data folder.
            extractPath = System.IO.Path.GetDirectoryName(System.IO.Path.Combine(Application.dataPath, "../"));
            SceneManager.activeSceneChanged += SceneManager_activeSceneChanged;

            var updateMenuAsset = DalviraServerMenu.Instance.assetBundle.LoadAsset<GameObject>("UpdateChecker");
            // Instantiated under this object, and the popups below are looked up by child name, so
            // the asset must contain BGRound, UpdateConfirm, UpdateProgress, UpdateDone and
            // UpdateError.
            updateMenu = Instantiate(updateMenuAsset, transform);

            NewUpdateAvailable = updateMenu.transform.Find("BGRound").gameObject;
            ConfirmPopup = updateMenu.transform.Find("UpdateConfirm").gameObject;
            DownloadProgressPopup = updateMenu.transform.Find("UpdateProgress").gameObject;
            DownloadProgress = DownloadProgressPopup.GetComponentInChildren<Slider>();
            DownloadedPopup = updateMenu.transform.Find("UpdateDone").gameObject;
            DownloadError = updateMenu.transform.Find("UpdateError").gameObject;

            // All five popups start hidden, and FetchForUpdates shows only the notice, and only
            // when a newer version exists.
            DalviraServerMenu.HideUI(NewUpdateAvailable.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadedPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>(), true, 0.1f);

            DalviraServerMenu.FindGOByName(NewUpdateAvailable, "OpenDlSite").GetComponent<Button>().onClick.AddListener(() =>
            {
                Application.OpenURL("https://www.modhub.example");
            });

            DalviraServerMenu.FindGOByName(NewUpdateAvailable, "AutoUpdate").GetComponent<Button>().onClick.AddListener(() =>
            {
                DalviraServerMenu.ShowUI(ConfirmPopup.GetComponent<CanvasGroup>());
            });

            DalviraServerMenu.FindGOByName(ConfirmPopup, "NoCancel").GetComponent<Button>().onClick.AddListener(() =>
            {
                DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>());
            });

            // Confirming swaps the confirm popup for the progress popup, waits 100 ms and then
            // starts the download coroutine.
            DalviraServerMenu.FindGOByName(ConfirmPopup, "YesDownload").GetComponent<Button>().onClick.AddListener(async () =>
            {
                DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>());
                DalviraServerMenu.ShowUI(DownloadProgressPopup.GetComponent<CanvasGroup>());
                await Task.Delay(100);
                StartDownload();
            });

            DalviraServerMenu.FindGOByName(DownloadedPopup, "Restart").GetComponent<Button>().onClick.AddListener(async () =>
            {
                // Asks the OS to open the run URL for ServerManager.SteamAppId, then kills the
                // current process at once, without a normal shutdown.
                System.Diagnostics.Process.Start("steam://run/" + ScheduleDedicatedServerClientMod.ServerManager.SteamAppId);
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            });

            DalviraServerMenu.FindGOByName(DownloadedPopup, "Close").GetComponent<Button>().onClick.AddListener(async () =>
            {
                DalviraServerMenu.HideUI(DownloadedPopup.GetComponent<CanvasGroup>());
            });

            DalviraServerMenu.FindGOByName(DownloadError, "Close").GetComponent<Button>().onClick.AddListener(async () =>
            {
                DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>());
            });
            DalviraServerMenu.FindGOByName(DownloadError, "OpenDlSite").GetComponent<Button>().onClick.AddListener(async () =>
            {
                DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>());
                Application.OpenURL("https://www.modhub.example");
            });

            FetchForUpdates();
        }

        public void OnNewVersionAvailable()
        {
        }

        private void SceneManager_activeSceneChanged(Scene previousScene, Scene newScene)
        {
            string sceneName = newScene.name;
            // A Menu scene that already contains a DalviraButton object does not start a new
            // check.
            if (sceneName == "Menu" && !GameObject.Find("DalviraButton"))  // User returned to main menu.
                FetchForUpdates();
            // Leaving Menu while the update UI is active hides only the notice popup.
            if (sceneName != "Menu" && updateMenu.activeSelf) // Escaped when update available message is open.
                DalviraServerMenu.HideUI(NewUpdateAvailable.GetComponent<CanvasGroup>(), true, 0.1f);
        }

        public async void FetchForUpdates()
        {
            string latestVersion = await CheckLatestVersion("https://modhub.example/static/clientmodversion.txt");
            // An empty result means the check failed or timed out, so it counts as no update and
            // the whole update UI is deactivated.
            bool newUpdate = latestVersion != "" && IsVersionNewer(CURRENT_VERSION, latestVersion);
            updateMenu.SetActive(newUpdate);
            Debug.Log("SDSUpdate: New Update Available: " + newUpdate.ToString());
            if (newUpdate)
                DalviraServerMenu.ShowUI(NewUpdateAvailable.GetComponent<CanvasGroup>());
        }

        public static async Task<string> CheckLatestVersion(string url)
        {
            if (url != "Unknown" && !string.IsNullOrWhiteSpace(url))
            {
                var startTime = DateTime.Now;
                using (UnityWebRequest www = UnityWebRequest.Get(url))
                {
                    www.certificateHandler = new DalviraServerMenu.HttpCertHandler();
                    www.SendWebRequest();

                    bool timedOut = false;
                    // Polls about every millisecond, and the loop ends only on success or once 10
                    // seconds have passed since startTime, so a request that fails early still
                    // waits out the rest of that time.
                    while (!timedOut && www.result != UnityWebRequest.Result.Success)
                    {
                        if (startTime.AddSeconds(10) <= DateTime.Now) timedOut = true;
                        await Task.Delay(1);
                    }
                    if (www.result == UnityWebRequest.Result.Success && string.IsNullOrEmpty(www.error))
                    {
                        // The body is returned as is, with no trimming, and goes straight to
                        // IsVersionNewer.
                        return www.downloadHandler.text;
                    }
                }
                // Reached on timeout or any result other than success, after the using block has
                // disposed the request.
                return "";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns true only when the target parses to a strictly higher semantic version: base
        /// 1.2.0 with target 1.3.0 gives true, while 1.3.0 against 1.3.0 gives false. Empty input
        /// or any parse failure also gives false, so an unreadable remote file never offers an
        /// update.
        /// </summary>
        public static bool IsVersionNewer(string baseVersion, string targetVersion)
        {
            if (string.IsNullOrEmpty(baseVersion) || string.IsNullOrEmpty(targetVersion))
            {
                return false;
            }

            try
            {
                SemanticVersion currentVersion = SemanticVersion.Parse(baseVersion);
                SemanticVersion latestVersion = SemanticVersion.Parse(targetVersion);
                return latestVersion > currentVersion;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void StartDownload()
        {
            // The coroutine runs on this MonoBehaviour, so deactivating or destroying its
            // GameObject stops the download.
            StartCoroutine(DownloadZipFile());
        }

        private IEnumerator DownloadZipFile()
        {
            using UnityWebRequest request = UnityWebRequest.Get(downloadUrl);
            // DownloadHandlerFile streams the body to downloadPath on disk rather than holding it
            // in memory.
            request.downloadHandler = new DownloadHandlerFile(downloadPath);

            request.SendWebRequest();

            // Progress is raised once per frame while the request runs, as a value from 0 to 1.
            while (!request.isDone)
            {
                OnProgressUpdated?.Invoke(request.downloadProgress);
                yield return null;
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                // A null error text is passed on as an empty string.
                OnError?.Invoke(request.error ?? "");
            }
            else
            {
                // Completion is raised before extraction, so the bar shows the extracting text
                // while ExtractDllFile runs within this same frame.
                OnDownloadComplete?.Invoke();
                try
                {
                    ExtractDllFile();
                }
                catch (Exception e)
                {
                    OnError?.Invoke("Extract error: " + e.Message);
                }
            }
        }

        public void ExtractDllFile()
        {
            try
            {
                using (Stream zipToOpen = File.OpenRead(downloadPath))
                using (var archive = new ZipInputStream(zipToOpen))
                {
                    ZipEntry entry;
                    // Entries are read in archive order, and the name must equal targetFileName
                    // exactly, so a copy inside a folder of the zip does not match.
                    while ((entry = archive.GetNextEntry()) != null)
                    {
                        if (entry.Name == targetFileName)
                        {
                            byte[] buffer = new byte[4096];
                            // File.Create overwrites any existing file of the same name in
                            // extractPath.
                            using (var fileStream = File.Create(Path.Combine(extractPath, targetFileName)))
                            {
                                int size;
                                // After GetNextEntry, reading the ZipInputStream yields only the
                                // current entry's decompressed bytes, up to 4096 at a time, until
                                // Read returns 0.
                                while ((size = archive.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    fileStream.Write(buffer, 0, size);
                                }
                            }
                            OnExtractionComplete?.Invoke(Path.Combine(extractPath, targetFileName));
                            // Returns at the first match, so later entries with the same name are
                            // ignored and the not-found error below is not raised.
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An open or read failure reports its message and returns, so the not-found error
                // is not raised as well.
                OnError?.Invoke("Extract error: " + ex.Message);
                return;
            }

            OnError?.Invoke("File " + targetFileName + " not found in archive.");
        }

        public void UpdateProgressUI(float progress)
        {
            Debug.Log($"SDSUpdate Download Progress: {progress * 100}%");
            // For example, progress 0.456 sets the slider value to 45 and the label to "45%",
            // while progress 0 leaves the label blank.
            DownloadProgress.value = (int)(progress * 100);
            DownloadProgress.GetComponentInChildren<Text>().text = DownloadProgress.value == 0 ? "" : $"{(int)(progress * 100)}%";
        }

        public void OnDownloadFinished()
        {
            Debug.Log("SDSUpdate Download completed successfully!");
            // The bar is set to full because extraction starts right after this handler returns.
            DownloadProgress.value = 100;
            DownloadProgress.GetComponentInChildren<Text>().text = "Extracting mod...";
        }

        public async void OnFileExtracted(string path)
        {
            Debug.Log("SDSUpdate File extracted to: " + path);
            // Waits 300 ms after extraction before swapping the progress popup for the done popup.
            await Task.Delay(300);
            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>());
            DalviraServerMenu.ShowUI(DownloadedPopup.GetComponent<CanvasGroup>());
        }

        /// <summary>
        /// Handles both download and extraction failures: it replaces the progress popup with the
        /// error popup and puts the message after a fixed first line.
        /// </summary>
        public void HandleError(string errorMessage)
        {
            Debug.LogError("SDSUpdate Error: " + errorMessage);
            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>());
            DalviraServerMenu.ShowUI(DownloadError.GetComponent<CanvasGroup>());
            DownloadError.transform.Find("Text (Legacy)").GetComponent<Text>().text = "An error occured when downloading the update.\n" + errorMessage;
        }

        private void OnEnable()
        {
            // The handlers exist only while this component is enabled, so events raised while it
            // is disabled update no UI.
            OnProgressUpdated += UpdateProgressUI;
            OnDownloadComplete += OnDownloadFinished;
            OnExtractionComplete += OnFileExtracted;
            OnError += HandleError;
        }

        private void OnDisable()
        {
            OnProgressUpdated -= UpdateProgressUI;
            OnDownloadComplete -= OnDownloadFinished;
            OnExtractionComplete -= OnFileExtracted;
            OnError -= HandleError;
        }
    }
}
