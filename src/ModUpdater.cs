/*
 * Checks a remote version file against the version embedded in the mod, and when the remote one is
 * newer, offers a self-update through a chain of popups built from the "UpdateChecker" asset.
 * Start wires the popup buttons and runs the first check. Confirming starts the DownloadZipFile
 * coroutine, which streams the archive to a temporary file; ExtractDllFile then copies the mod
 * DLL, plus an optional plugin DLL, into the game folder. Each step only raises one of four
 * events, and the handlers that OnEnable attaches swap the popups. The Restart button then
 * relaunches the game so the new DLL is loaded.
 */
using HarmonyLib;

using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;
using FishNet.Object;
using FishNet.Transporting;


namespace ScheduleDedicatedServerClientMod
{
    public class ModUpdater : MonoBehaviour
    {
        /// <summary>
        /// Set in Start from the embedded "Version" file; until then it is empty, and
        /// IsVersionNewer returns false for an empty version.
        /// </summary>
        public static string CURRENT_VERSION = "";


        public GameObject updateMenu;
        public string downloadUrl = "https://www.modportal.example/static/SyteRia.zip";
        public string targetFileName = "SyteRia.dll";
        /// <summary>
        /// Entry name relative to the archive root; ExtractDllFile writes it to the same relative
        /// path under extractPath, creating its folders first.
        /// </summary>
        public string melonLoaderPluginEntry = "Plugins/SyteRia.MelonLoader.dll";
        private string downloadPath;
        private string extractPath;

        //UI
        public GameObject NewUpdateAvailable;
        public GameObject ConfirmPopup;
        public GameObject DownloadProgressPopup;
        public GameObject DownloadedPopup;
        public GameObject DownloadError;
        public Slider DownloadProgress;




        //Delegates for the methods that will be called
        public event Action<float> OnProgressUpdated = null;
        /// <summary>
        /// These events carry each step's outcome to the UI handlers attached in OnEnable;
        /// OnProgressUpdated fires once per frame during the download with a value from 0 to 1.
        /// </summary>
        public event Action OnDownloadComplete = null;
        public event Action<string> OnExtractionComplete = null;
        public event Action<string> OnError = null;
        void Start()
        {

            // Decoded as UTF-8 and used as is, so it must parse as a semantic version for any
            // update to be reported as newer.
            CURRENT_VERSION = Encoding.UTF8.GetString(DalviraServerMenu.GetEmbeddedFile("Version"));

            //On init, change the changelog version text.
            var changelogTitle = DalviraServerMenu.FindGOByName(DalviraServerMenu.Instance.SettingsPage, "Changelog").transform.Find("Title").GetComponent<Text>();

            changelogTitle.text = "Changelog v" + CURRENT_VERSION;

            Debug.Log("SDSUpdate Current version: " + CURRENT_VERSION);

            // If loaded by HModding, skip the self-updater entirely.
            if (Doorstop.Entrypoint.LoadedByHModding)
            {
                Debug.Log("SDSUpdate: Started by HModding, self-updater disabled.");
                // Returning here skips creating updateMenu, subscribing to scene changes and the
                // first check, so nothing below runs in this mode.
                return;
            }
            this.downloadPath = Path.Combine(Application.temporaryCachePath, "ScheduleModUpdate.zip");
            // Combining with "../" and taking the directory name leaves the data folder followed
            // by "..", which is the folder that holds the data folder; the DLL is written there.
            this.extractPath = Path.GetDirectoryName(Path.Combine(Application.dataPath, "../"));

            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += SceneManager_activeSceneChanged;

            var updatePrefab = DalviraServerMenu.Instance.assetBundle.LoadAsset<GameObject>("UpdateChecker");

            // The popup tree is created as a child of this object, and the Find calls below rely
            // on its child names BGRound, UpdateConfirm, UpdateProgress, UpdateDone and
            // UpdateError.
            this.updateMenu = Instantiate(updatePrefab, transform);

            NewUpdateAvailable = updateMenu.transform.Find("BGRound").gameObject;
            ConfirmPopup = updateMenu.transform.Find("UpdateConfirm").gameObject;
            DownloadProgressPopup = updateMenu.transform.Find("UpdateProgress").gameObject;
            DownloadProgress = DownloadProgressPopup.GetComponentInChildren<Slider>();
            DownloadedPopup = updateMenu.transform.Find("UpdateDone").gameObject;
            DownloadError = updateMenu.transform.Find("UpdateError").gameObject;

            // Every popup starts hidden, and the buttons below only show or hide CanvasGroups, so
            // the chain runs from banner to confirm to progress, then to done or error.
            DalviraServerMenu.HideUI(NewUpdateAvailable.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadedPopup.GetComponent<CanvasGroup>(), true, 0.1f);
            DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>(), true, 0.1f);


            DalviraServerMenu.FindGOByName(NewUpdateAvailable, "OpenDlSite").GetComponent<Button>().onClick.AddListener(() =>
            {
                Application.OpenURL("https://www.modportal.example");
            });
            DalviraServerMenu.FindGOByName(NewUpdateAvailable, "AutoUpdate").GetComponent<Button>().onClick.AddListener(() =>
            {
                DalviraServerMenu.ShowUI(ConfirmPopup.GetComponent<CanvasGroup>(), false, 0.1f);
            });


            // UpdateConfirm buttons
            var NoCancel = DalviraServerMenu.FindGOByName(ConfirmPopup, "NoCancel").GetComponent<Button>();
            NoCancel.onClick.AddListener(() =>
            {
                DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>(), false, 0.1f);
            });

            var YesDownload = DalviraServerMenu.FindGOByName(ConfirmPopup, "YesDownload").GetComponent<Button>();
            YesDownload.onClick.AddListener(async () =>
            {
                DalviraServerMenu.HideUI(ConfirmPopup.GetComponent<CanvasGroup>(), false, 0.1f);
                DalviraServerMenu.ShowUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), false, 0.1f);

                // The 100 ms wait lets the progress popup begin showing before StartDownload
                // starts raising progress events.
                await Task.Delay(100);
                StartDownload();
            });

            DalviraServerMenu.FindGOByName(DownloadedPopup, "Restart").GetComponent<Button>().onClick.AddListener(async () =>
            {
                

                // Relaunch via Steam now the file has been updated, quit out
                System.Diagnostics.Process.Start("steam://run/" + ServerManager.SteamAppId);
                // The kill is immediate, so no normal shutdown runs after the relaunch request.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            });

            DalviraServerMenu.FindGOByName(DownloadedPopup, "Close").GetComponent<Button>().onClick.AddListener(async () =>
            {
                DalviraServerMenu.HideUI(DownloadedPopup.GetComponent<CanvasGroup>(), false, 0.1f);
            });

            DalviraServerMenu.FindGOByName(DownloadError, "Close").GetComponent<Button>().onClick.AddListener(async () =>
            {
                DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>(), false, 0.1f);
            });

            DalviraServerMenu.FindGOByName(DownloadError, "OpenDlSite").GetComponent<Button>().onClick.AddListener(async () =>
            {
                DalviraServerMenu.HideUI(DownloadError.GetComponent<CanvasGroup>(), false, 0.1f);
                Application.OpenURL("https://www.modportal.example");
            });


            // First check at startup; SceneManager_activeSceneChanged repeats it on later entries
            // into the Menu scene.
            FetchForUpdates();
        }

        private void SceneManager_activeSceneChanged(UnityEngine.SceneManagement.Scene previousScene, UnityEngine.SceneManagement.Scene newScene)
        {
            string sceneName = newScene.name;

            // Check again on entering the Menu scene while it has no "DalviraButton" yet
            if (sceneName == "Menu" && !GameObject.Find("DalviraButton")) FetchForUpdates();

            if(sceneName != "Menu")
            {
                // Leaving the menu hides only the banner; updateMenu itself stays active until
                // FetchForUpdates sets it again.
                if(this.updateMenu.activeSelf == true) DalviraServerMenu.HideUI(NewUpdateAvailable.GetComponent<CanvasGroup>(), true, 0.1f);
            }
        }

        async public void FetchForUpdates()
        {

            string latestVersion = await CheckLatestVersion("https://modportal.example/static/clientmodversion.txt");

            // An empty string means the request failed or timed out. Example: current 1.2.0 and
            // fetched 1.3.0 give true, while an equal or unparsable version gives false.
            bool newUpdate = latestVersion != "" && IsVersionNewer(CURRENT_VERSION, latestVersion);
            Debug.Log("SDSUpdate Latest version: " + latestVersion);

            // Deactivating updateMenu when nothing is newer also hides every popup under it.
            updateMenu.SetActive(newUpdate);
            Debug.Log("SDSUpdate: New Update Available: " + newUpdate);
            if (newUpdate) DalviraServerMenu.ShowUI(NewUpdateAvailable.GetComponent<CanvasGroup>(), false, 0.1f);

        }



        public static async Task<string> CheckLatestVersion(string url)
        {
            // The literal "Unknown" and blank URLs skip the request and count as no result.
            if (url == "Unknown" || String.IsNullOrWhiteSpace(url)) {
                return "";
            }
            else
            {
                DateTime startTime = DateTime.Now;
                using (UnityWebRequest www = UnityWebRequest.Get(url))
                {
                    www.certificateHandler = new DalviraServerMenu.HttpCertHandler();
                    www.SendWebRequest();

                    bool timedOut = false;
                    // Polls with a 1 ms awaited delay until the result is Success or ten seconds
                    // have passed since startTime; awaiting yields control instead of blocking the
                    // frame.
                    while(timedOut != true && www.result != UnityWebRequest.Result.Success)
                    {
                        if(startTime.AddSeconds(10) <= DateTime.Now) timedOut = true;
                        await Task.Delay(1);
                    }

                    if (www.result == UnityWebRequest.Result.Success && String.IsNullOrEmpty(www.error))
                    {
                        // The whole response body is returned as the version string, with no
                        // trimming.
                        return www.downloadHandler.text;
                    }
                }

                    // Reached on a timeout or any other non-success result, after the using block
                    // has disposed the request.
                    return "";
            }
        }

        /// <summary>
        /// Both strings go through SemVersion.SemanticVersion.Parse; empty input or a parse
        /// exception yields false, so only a strictly greater target counts as newer.
        /// </summary>
        public static bool IsVersionNewer(string baseVersion, string targetVersion)
        {
            if (string.IsNullOrEmpty(baseVersion) || string.IsNullOrEmpty(targetVersion))
            {
                return false;
            }

            try
            {
                // Parse the versions using SemanticVersion
                SemVersion.SemanticVersion currentVersion = SemVersion.SemanticVersion.Parse(baseVersion);
                SemVersion.SemanticVersion latestVersion = SemVersion.SemanticVersion.Parse(targetVersion);

                // Compare the versions
                return latestVersion > currentVersion; // Returns true if targetVersion is newer
            }
            catch (Exception)
            {
                // Handle invalid version formats
                return false;
            }
        }

        // =============================
        // DOWNLOAD AUTO UPDATER
        // =============================

        public void StartDownload()
        {
            StartCoroutine(DownloadZipFile());
        }

        /// <summary>
        /// Runs as a coroutine so the request advances across frames, and the using declaration
        /// disposes the request when the coroutine ends.
        /// </summary>
        private IEnumerator DownloadZipFile()
        {
            // Create the UnityWebRequest to download the zip file
            using UnityWebRequest request = UnityWebRequest.Get(this.downloadUrl);

            // Set up the download handler to store the data in a file
            request.downloadHandler = new DownloadHandlerFile(this.downloadPath);

            // Begin the request
            request.SendWebRequest();

            // Continuously update progress while the request is ongoing
            while (!request.isDone)
            {
                OnProgressUpdated?.Invoke(request.downloadProgress); // Call the progress update callback

                yield return null; // Wait until the next frame
            }

            // Check for any errors during the download
            if (request.result != UnityWebRequest.Result.Success)
            {
                // A null error is passed on as an empty string, so handlers always receive a
                // string.
                OnError?.Invoke(request.error ?? ""); // Call the error callback
                yield break; // Exit the coroutine on error
            }
            else
            {
                // Download completed successfully

                OnDownloadComplete?.Invoke(); // Call the completion callback

                // Now extract the file

                try
                {
                    // Runs only after a successful download and reads the file that
                    // DownloadHandlerFile wrote to downloadPath.
                    ExtractDllFile();

                }
                catch (Exception ex)
                {
                    OnError?.Invoke("Extract error: " + ex.Message);
                }
            }
        }

        // Method to extract the specific DLL from the zip file
        public void ExtractDllFile()
        {
            try
            {
                // ZipInputStream reads entries in archive order, and ExtractEntry copies whichever
                // entry the stream is on, so each entry must be handled inside this loop as it
                // arrives.
                using (var zipStream = File.OpenRead(this.downloadPath))
                using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(zipStream))
                {
                    bool found = false;
                    while (true)
                    {
                        var entry = zip.GetNextEntry();
                        if (entry == null)
                            break;

                        // Names are compared exactly and case-sensitively, so only an entry at the
                        // archive root named targetFileName matches.
                        if (entry.Name.Equals(this.targetFileName))
                        {
                            ExtractEntry(zip, Path.Combine(extractPath, targetFileName));
                            found = true;
                        }
                        // Only written if present in the archive.
                        // Failure here must never abort the actual mod update.
                        else if (entry.Name.Equals(this.melonLoaderPluginEntry))
                        {
                            try
                            {
                                var outPath = Path.Combine(extractPath, melonLoaderPluginEntry);
                                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                                ExtractEntry(zip, outPath);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogWarning("SDSUpdate: Couldn't extract " + melonLoaderPluginEntry + ": " + ex.Message);
                            }
                        }
                    }

                    // Only the main DLL decides success, so a missing or failed plugin entry still
                    // leads to OnExtractionComplete.
                    if (found)
                    {
                        OnExtractionComplete?.Invoke(Path.Combine(extractPath, targetFileName));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke("Extract error: " + ex.Message);
                return;
            }

            // Reached when the archive has no targetFileName entry.
            OnError?.Invoke("File " + targetFileName + " not found in archive.");
        }

        private static void ExtractEntry(ICSharpCode.SharpZipLib.Zip.ZipInputStream zipInputStream, string path)
        {
            // Copies the entry in 4096-byte chunks until Read returns 0 at its end; File.Create
            // replaces any existing file at path.
            var buffer = new byte[4096];
            using (FileStream fileOutputStream = File.Create(path))
            {
                int count;
                while ((count = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                    fileOutputStream.Write(buffer, 0, count);
            }
        }



        /// <summary>
        /// OnEnable runs before Start, so the handlers are attached before any download can begin,
        /// and after OnDisable the events reach no handler.
        /// </summary>
        void OnEnable()
        {
            // Subscribe to the events when the script is enabled
            OnProgressUpdated += UpdateProgressUI;
            OnDownloadComplete += OnDownloadFinished;
            OnExtractionComplete += OnFileExtracted;
            OnError += HandleError;
        }

        void OnDisable()
        {
            // Unsubscribe from the events when the script is disabled
            OnProgressUpdated -= UpdateProgressUI;
            OnDownloadComplete -= OnDownloadFinished;
            OnExtractionComplete -= OnFileExtracted;
            OnError -= HandleError;
        }

        // Method that will handle the progress update event
        public void UpdateProgressUI(float progress)
        {
            Debug.Log($"SDSUpdate Download Progress: {progress * 100}%");
            // Example: progress 0.456 sets the slider to 45 and the label to "45%", while at 0 the
            // label is left blank.
            this.DownloadProgress.value = (int)(progress * 100);
            this.DownloadProgress.GetComponentInChildren<Text>().text = DownloadProgress.value == 0 ? "" : $"{(int)(progress * 100)}%";
        }

        // Method that will handle the completion event
        public void OnDownloadFinished()
        {
            Debug.Log("SDSUpdate Download completed successfully!");

            // Fills the bar to 100 before extraction, which runs in the same frame right after
            // this event.
            this.DownloadProgress.value = 100;
            this.DownloadProgress.GetComponentInChildren<Text>().text = "Extracting mod...";
        }

        public async void OnFileExtracted(string path)
        {
            Debug.Log("SDSUpdate File extracted to: " + path);

            // The label "Extracting mod..." stays visible for 300 ms before the done popup
            // replaces the progress popup.
            await Task.Delay(300);
            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), false, 0.1f);
            DalviraServerMenu.ShowUI(DownloadedPopup.GetComponent<CanvasGroup>(), false, 0.1f);
        }

        // Method that will handle the error event
        public void HandleError(string errorMessage)
        {
            Debug.LogError("SDSUpdate Error: " + errorMessage);

            DalviraServerMenu.HideUI(DownloadProgressPopup.GetComponent<CanvasGroup>(), false, 0.1f);

            DalviraServerMenu.ShowUI(DownloadError.GetComponent<CanvasGroup>(), false, 0.1f);
            // The message is appended below a fixed heading, and this needs a child named "Text
            // (Legacy)" under DownloadError.
            DownloadError.transform.Find("Text (Legacy)").GetComponent<Text>().text = "An error occured when downloading the update.\n" + errorMessage;
        }
    }
}
