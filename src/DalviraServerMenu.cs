/*
 * Adds a "Join a dedicated server" button and a server browser to the main menu, then runs
 * direct-IP and Steam-lobby joins and the client-side load sequence that follows a connection.
 * Start builds the UI from embedded asset bundles and subscribes to the Tugboat client connection
 * state. OnNetworkState turns Started into FinishServerConnection, and Stopped into an optional
 * popup plus a reset to the Steam transport. JoinServer sends an address either to
 * SteamMatchmaking.JoinLobby or to Tugboat via ServerManager.requestedIp and UDPPort; when called
 * outside the Menu scene it first leaves through ForceDisconnect and StartLateConnect. Several
 * async methods share and poll the flags connecting, cancelled, fullyDisconnected and
 * currentState. Settings live in PlayerPrefs under SDS_ keys, and panels fade through ShowUI and
 * HideUI.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using FishySteamworks;
using ScheduleOne;
using ScheduleOne.DevUtilities;
using ScheduleOne.Networking;
using ScheduleOne.PlayerScripts;
using ScheduleOne.UI;
using ScheduleOne.UI.Management;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Steamworks;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;
using Doorstop;
using ScheduleOne.Persistence;
using ScheduleOne.Audio;

namespace ScheduleDedicatedServerClientMod
{
    /// <summary>
    /// Start publishes the single live instance in Instance. Static members such as OnHMessage,
    /// ShowCursor and HideCursor read that field, so they need Start to have run first.
    /// </summary>
    public class DalviraServerMenu : MonoBehaviour
    {
        /// <summary>
        /// Set once in Start. OnHMessage and the cursor helpers dereference it without a null
        /// check.
        /// </summary>
        public static DalviraServerMenu Instance;
        /// <summary>
        /// Base address given to ServerFetcher for the full list and to ServerInfoGetter for
        /// single-server lookups of history entries.
        /// </summary>
        public static string SERVER_URL = "https://www.serverlist.example";
        /// <summary>
        /// Mirrors the ErrorsInChat toggle. CreateMenu seeds it from the SDS_ErrorsInChat
        /// preference, default 0 (off).
        /// </summary>
        public static bool ErrorsInChat = false;
        
        /// <summary>
        /// Acts only on "disconnect_reason" and ignores every other command. The stored text is
        /// shown once, on the next Stopped state that raises a popup, and then cleared.
        /// </summary>
        public static void OnHMessage(string command, string data)
        {
            switch (command)
            {
                case "disconnect_reason":
                    Instance.disconnect_reason = data;
                    break;
            }
        }

        /// <summary>
        /// Null means no reason arrived. OnNetworkState then shows its generic failure message
        /// instead.
        /// </summary>
        public string disconnect_reason = null;

        /// <summary>
        /// CertificateHandler subclass. It accepts a certificate only when an X509Chain can be
        /// built for it, with no revocation lookup.
        /// </summary>
        public class HttpCertHandler : CertificateHandler
        {
            protected override bool ValidateCertificate(byte[] certificateData)
            {
                using (X509Certificate2 certificate = new X509Certificate2(certificateData))
                using (X509Chain chain = new X509Chain())
                {
                    // With revocation set to NoCheck, Build decides from the chain and the local
                    // trust store alone.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return chain.Build(certificate);
                }
            }
        }

        /// <summary>
        /// Loaded in CreateMenu. Holds the menu, chat, server entry and talk-icon prefabs used
        /// throughout this class.
        /// </summary>
        public AssetBundle assetBundle;
        /// <summary>
        /// Holds the serverlist toggle prefab. The field is kept so the bundle loads only once,
        /// even though AddMenuButton runs again on every return to Menu.
        /// </summary>
        public AssetBundle steamBundle;

        /// <summary>
        /// Order matters here. kb must exist before CreateMenu, which registers keybinds on it, and
        /// Instance must be set before any static helper runs. AddMenuButton is async void and
        /// waits for the menu hierarchy by itself.
        /// </summary>
        async void Start()
        {
            Instance = this;
            kb = this.gameObject.AddComponent<HKeybindManager>();
            // Escape cancels a rebind, so it can't be bound.
            kb.SetBannedKeycodes(new KeyCode[] { KeyCode.Escape });
            SceneManager.activeSceneChanged += SceneManager_activeSceneChanged;
            AddMenuButton();
            CreateMenu();
            modUpdater = this.gameObject.AddComponent<ModUpdater>();
            // Assumes the transport is a Multipass that contains a Tugboat. Only Tugboat client
            // state changes are subscribed, so state changes from the Steam transport never reach
            // OnNetworkState.
            Multipass mp = InstanceFinder.TransportManager.Transport as Multipass;
            Tugboat tb = mp.GetTransport<Tugboat>();
            tb.OnClientConnectionState += (state) =>
            {
                // OnNetworkState runs before currentState is overwritten, so inside it
                // currentState still holds the previous state.
                OnNetworkState(state.ConnectionState);
                currentState = state.ConnectionState;
            };
        }
        
        /// <summary>
        /// Every 30 s, calls SteamHost.DoHeartbeat while registerOnline is on, this instance is
        /// host, and the scene is Main. The coroutine ends when the active scene becomes Menu, so
        /// each session needs its own StartCoroutine.
        /// </summary>
        public IEnumerator DoHeartbeats()
        {
            while(true)
            {
                string scene = SceneManager.GetActiveScene().name;
                if (scene == "Menu")
                    yield break;
                // These conditions are checked again on each pass. Turning registerOnline off
                // pauses heartbeats without ending the coroutine.
                if (registerOnline && InstanceFinder.IsHost && scene == "Main")
                    SteamHost.DoHeartbeat();
                yield return new WaitForSeconds(30);
            }
        }

        /// <summary>
        /// On entering Menu, adds the button again if it is missing and stops voice chat. On
        /// entering Main, starts voice chat and, when registerOnline is set, creates a Steam lobby
        /// and starts heartbeats once the game reports loaded.
        /// </summary>
        async void SceneManager_activeSceneChanged(Scene previousScene, Scene newScene)
        {
            string newSceneName = newScene.name;
            if (newSceneName == "Menu")
            {
                // The name check prevents cloning a second button when the Menu scene still has
                // the first one.
                if (!GameObject.Find("DalviraButton"))
                    AddMenuButton();
            }
            if (newSceneName == "Menu")
            {
                VoiceChat.Stop();
                // Only the host clears its per-player packet id map, so a later hosted session
                // starts empty.
                if (InstanceFinder.IsHost)
                    HostVoiceChat.playerPacketIds.Clear();
            }
            else if (newSceneName == "Main")
            {
                VoiceChat.Start();
                if (registerOnline)
                {
                    Lobby lobby = Singleton<Lobby>.instance;
                    lobby.CreateLobby();
                    lobby.Players = new CSteamID[999];
                    // Waits a fixed 2 s, then polls IsGameLoaded every 1 ms. Heartbeats start only
                    // after the flag turns true; if it never does, this loop never ends.
                    await Task.Delay(2000);
                    LoadManager lm = Singleton<LoadManager>.Instance;
                    while (!lm.IsGameLoaded)
                    {
                        await Task.Delay(1);
                    }
                    StartCoroutine(DoHeartbeats());
                }
            }
        }

        /// <summary>
        /// Set by a direct-IP JoinServer and cleared by Stopped or by the popup's Close button.
        /// While set, further direct joins return early.
        /// </summary>
        bool connecting = false;
        /// <summary>
        /// Last Tugboat client state, written after OnNetworkState returns. StartLateConnect waits
        /// for it to read Stopped.
        /// </summary>
        LocalConnectionState currentState = LocalConnectionState.Stopped;
        /// <summary>
        /// ForceDisconnect sets this false; its Cleanup coroutine sets it true when finished.
        /// StartLateConnect polls it.
        /// </summary>
        bool fullyDisconnected = false;

        /// <summary>
        /// Handles Tugboat client transitions. Stopping starts a full exit to the menu. Stopped may
        /// show a popup, then resets connecting, sets cancelled, switches back to FishySteamworks
        /// and unloads plugin state. Started hides the popup and menu and begins
        /// FinishServerConnection.
        /// </summary>
        void OnNetworkState(LocalConnectionState newState)
        {
            if (newState == LocalConnectionState.Stopping)
            {
                // Teardown starts on Stopping. The Stopped event that follows then does the
                // transport reset below.
                ForceDisconnect();
            }
            if (newState == LocalConnectionState.Stopped)
            {
                if (currentState != LocalConnectionState.Started || currentState != LocalConnectionState.Stopping)
                {
                    // cancelled is true when an attempt was ended on purpose, by the popup's Close
                    // button or by JoinServer called from in game. In that case no failure popup
                    // appears.
                    if (!cancelled)
                    {
                        // ToggleMenu(-1) flips IsShown, so it is called only while the menu is
                        // hidden, making the popup visible inside an open menu.
                        if (!IsShown)
                            ToggleMenu(-1);
                        ShowConnectInfo(disconnect_reason ?? "The server connection failed or has been terminated.");
                        disconnect_reason = null;
                    }
                }
                connecting = false;
                // Setting cancelled after Stopped makes any waiting loop in FinishServerConnection
                // abort. It also suppresses popups for later Stopped events until the next direct
                // join clears the flag.
                cancelled = true;
                // Turning ForceTugboatConnect off and selecting FishySteamworks means the next
                // join that isn't a direct IP uses the Steam transport.
                ServerManager.ForceTugboatConnect = false;
                Multipass mp = InstanceFinder.TransportManager.Transport as Multipass;
                mp.SetClientTransport<FishySteamworks.FishySteamworks>();
                PluginClientAPI.UnloadEverything();
            }
            else if (newState == LocalConnectionState.Started)
            {
                // The popup and menu are hidden before FinishServerConnection opens the loading
                // screen. ToggleMenu(-1) itself waits while a loading screen is open.
                HideUI(connectUI.GetComponent<CanvasGroup>(), false, 0.1f);
                if (IsShown)
                    ToggleMenu(-1);
                FinishServerConnection();
            }
        }
        /// <summary>
        /// Leaves the current session and returns to Menu. The synchronous part resets LoadManager
        /// flags, the cursor, time scale and music. Cleanup then saves the player if this is a
        /// client, fires onPreSceneChange, stops server and client, loads Menu, refreshes saves,
        /// closes the loading screen, and finally sets fullyDisconnected.
        /// </summary>
        void ForceDisconnect()
    {
        // Reset first, so StartLateConnect waits for this run of Cleanup rather than an earlier
        // one.
        fullyDisconnected = false;

        LoadManager lm = Singleton<LoadManager>.Instance;
        LoadManager.LoadHistory?.Add("Exiting to menu");

        // Restore cursor visibility for menu
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        if (lm)
        {
            lm.IsGameLoaded = false;
            lm.ActiveSaveInfo = null;
            // IsLoading stays true until the end of Cleanup.
            lm.IsLoading = true;
        }

        // Time scale is restored to 1 because the WaitForSeconds in Cleanup uses scaled time and
        // would never finish at a scale of 0.
        Time.timeScale = 1f;
        Singleton<MusicManager>.Instance?.StopAndDisableTracks();
        StartCoroutine(Cleanup());

        IEnumerator Cleanup()
        {
            var loadingScreen = Singleton<LoadingScreen>.Instance;
            if (SceneManager.GetActiveScene().name != "Menu")
                loadingScreen.Open(false);

            // Only a client that is not also the server and has a local player asks for a save. A
            // host skips straight to the scene-change event.
            if (!InstanceFinder.IsServer && Player.Local)
            {
                Player.Local?.RequestSavePlayer();
                float maxWait = 3f;
                float timeOnWaitStart = Time.realtimeSinceStartup;
                // Uses realtime, so the wait ends when the save request returns or after 3 s,
                // whichever comes first. The log line prints in both cases.
                yield return new WaitUntil(() => Player.Local.playerSaveRequestReturned || Time.realtimeSinceStartup - timeOnWaitStart > maxWait);
                Debug.Log("Player data saved");
                yield return new WaitForSecondsRealtime(1.25f);
            }

            // Subscriber exceptions are only logged, so stopping the connection and loading the
            // scene still happen.
            try
            {
                lm.onPreSceneChange?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error invoking pre scene change event: {ex.Message}");
            }
            Debug.Log("Pre scene change event invoked");

            // The server side is stopped before the client. The null-conditionals let this run
            // even when no NetworkManager exists.
            InstanceFinder.NetworkManager?.ServerManager?.StopConnection(true);
            InstanceFinder.NetworkManager?.ClientManager?.StopConnection();
            Debug.Log("Connection stopped");
            // When already in Menu, no scene load happens; only the flags and the loading screen
            // are handled.
            bool wasInMenu = SceneManager.GetActiveScene().name == "Menu";
            if (!wasInMenu)
            {
                AsyncOperation op = SceneManager.LoadSceneAsync("Menu");
                // Checks once per frame until the Menu load finishes.
                while (!op.isDone)
                {
                    yield return new WaitForEndOfFrame();
                }
                Debug.Log("Menu scene loaded");
            }

            // Called after Menu is active, so the save pages show current saves.
            if (lm) lm.RefreshSaveInfo();

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The loading screen is closed after a short 0.5 s pause, only if it is still open.
            if(loadingScreen && loadingScreen.IsOpen)
            {
                // Scaled-time wait; the time scale was set to 1 above.
                yield return new WaitForSeconds(0.5f);
                loadingScreen?.Close();
            }

            if (lm) lm.IsLoading = false;

            // Last step. StartLateConnect continues only once this is true and currentState reads
            // Stopped.
            fullyDisconnected = true;
        }
    }

        /// <summary>
        /// Waits for MainMenu, then clones its Continue button into the server button at sibling
        /// index 1 and sets every panel child to 400 wide. It then adds one serverlist toggle to
        /// the Continue page and one to the NewGame page, both bound to SDS_RegisterOnline and kept
        /// in step with each other.
        /// </summary>
        async void AddMenuButton()
        {
            GameObject mainMenu = GameObject.Find("MainMenu");
            // Polls every 1 ms until the Menu scene has built MainMenu. If MainMenu never appears,
            // this never finishes.
            while(!mainMenu)
            {
                mainMenu = GameObject.Find("MainMenu");
                await Task.Delay(1);
            }
            GameObject home = mainMenu.transform.Find("Home").gameObject;
            Transform bank = home.transform.Find("Bank").transform;
            Transform panel = bank.Find("Panel");
            Transform continueBtn = panel.Find("Continue");
            // The clone copies Continue's look and layout. Its onClick is replaced below, so none
            // of Continue's listeners carry over.
            GameObject serverButton = Instantiate(continueBtn.gameObject, panel.transform);
            
            // Width control is turned off so the explicit 400-unit widths set below are kept.
            panel.GetComponent<VerticalLayoutGroup>().childControlWidth = false;
            foreach(Transform child in panel)
            {
                child.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 400);
            }
            // Index 1 places the new button directly after the panel's first child.
            serverButton.transform.SetSiblingIndex(1);
            serverButton.name = "DalviraButton";
            serverButton.GetComponentInChildren<TextMeshProUGUI>().text = "Join a dedicated server";
            serverButton.GetComponentInChildren<TextMeshProUGUI>().color = new Color(0.1882353f, 0.4745098f, 0.9882353f);
            serverButton.GetComponent<Button>().onClick = new Button.ButtonClickedEvent();
            serverButton.GetComponent<Button>().onClick.AddListener(() => {
                ToggleMenu();
            });

            // Loaded only when the field is empty. Unity refuses to load the same bundle twice,
            // and this method runs again on each return to Menu.
            if(!steamBundle)
                steamBundle = AssetBundle.LoadFromMemory(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.bh_steam.assets"));
            if (steamBundle == null)
            {
                Doorstop.Entrypoint.HLogger.LogError("Failed to load steam asset bundle.");
                return;
            }
            Transform MainMenu = GameObject.Find("MainMenu").transform;
            Transform ContinuePage = MainMenu.Find("Continue");
            Transform NewGamePage = MainMenu.Find("NewGame");
            GameObject checkbox = steamBundle.LoadAsset<GameObject>("ServerlistToggle");
            Toggle toggle_continue = Instantiate(checkbox, ContinuePage).GetComponent<Toggle>();
            Toggle toggle_newgame = Instantiate(checkbox, NewGamePage).GetComponent<Toggle>();
            // Both toggles read the same key, default 0 (off).
            toggle_continue.isOn = PlayerPrefs.GetInt("SDS_RegisterOnline", 0) == 1;
            toggle_newgame.isOn = PlayerPrefs.GetInt("SDS_RegisterOnline", 0) == 1;
            toggle_continue.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_RegisterOnline", value ? 1 : 0);
                registerOnline = value;
                // Setting the other toggle fires its listener, which writes the same value back to
                // this toggle. Toggle does not notify when isOn is unchanged, so the exchange
                // stops after one round.
                toggle_newgame.isOn = value;
            });
            toggle_newgame.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_RegisterOnline", value ? 1 : 0);
                registerOnline = value;
                toggle_continue.isOn = value;
            });
            // registerOnline is seeded from the saved preference each time the menu is built.
            registerOnline = toggle_continue.isOn;
        }

        /// <summary>
        /// force -1 flips IsShown, 0 hides and 1 shows. Only -1 waits, in 100 ms steps, while a
        /// loading screen is open. Any pending keybind capture is cancelled. Hiding stamps
        /// lastClose, and outside Menu the cursor and player controls follow the menu state.
        /// </summary>
        public async void ToggleMenu(int force = -1)
        {
            LoadingScreen ls = Singleton<LoadingScreen>.Instance;
            while (ls.IsOpen && force == -1)
                await Task.Delay(100);
            // The flip happens before force is applied. For example, force 1 on a shown menu flips
            // to false, then sets true again, and ShowUI runs once more.
            IsShown = !IsShown;
            if (force == 0)
                IsShown = false;
            else if (force == 1)
                IsShown = true;
            kb.CancelRegistering();
            if (IsShown)
                ShowUI(canvasGroup, false, 0.1f);
            else
            {
                HideUI(canvasGroup, false, 0.1f);
                lastClose = DateTime.Now;
            }
            if (SceneManager.GetActiveScene().name != "Menu")
            {
                if (IsShown)
                    ShowCursor();
                else
                    HideCursor();
            }
        }

        /// <summary>
        /// Frees the mouse, stops looking, movement and equipping, and registers a UI element name
        /// on PlayerCamera, defaulting to Instance.name. Returns without changes when any of the
        /// three player singletons is missing. HideCursor must be given the same name to undo it.
        /// </summary>
        public static void ShowCursor(string _name = null)
        {
            PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
            PlayerMovement pm = PlayerSingleton<PlayerMovement>.Instance;
            PlayerInventory pi = PlayerSingleton<PlayerInventory>.Instance;
            if (cam == null || pm == null || pi == null) return;

            PlayerSingleton<PlayerCamera>.Instance.SetCanLook(false);
            PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement(_name ?? Instance.name);
            PlayerSingleton<PlayerCamera>.Instance.FreeMouse();
            PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
            PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(false);
        }

        public static void HideCursor(string _name = null)
        {
            PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
            PlayerMovement pm = PlayerSingleton<PlayerMovement>.Instance;
            PlayerInventory pi = PlayerSingleton<PlayerInventory>.Instance;
            if (cam == null || pm == null || pi == null) return;

            // Looking stays disabled while the local player is in a vehicle.
            if (Player.Local && Player.Local.CurrentVehicle == null)
                PlayerSingleton<PlayerCamera>.Instance.SetCanLook(true);
            PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement(_name ?? Instance.name);
            PlayerSingleton<PlayerCamera>.Instance.LockMouse();
            PlayerSingleton<PlayerMovement>.Instance.CanMove = true;
            PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(true);
        }

        /// <summary>
        /// Returns false when no PauseMenu exists, as in the Menu scene.
        /// </summary>
        public static bool IsPaused()
        {
            PauseMenu pause = Singleton<PauseMenu>.Instance;
            if (pause == null) return false;
            return pause.IsPaused;
        }

        /// <summary>
        /// Voice chat advances at the physics rate, and only while it runs: started on entering
        /// Main, stopped on entering Menu.
        /// </summary>
        void FixedUpdate()
        {
            if (VoiceChat.Running)
                VoiceChat.Tick();
        }

        /// <summary>
        /// Cleared by each direct JoinServer and set by SendAuthTicket once a send returns without
        /// throwing.
        /// </summary>
        bool authTicketSent = false;
        /// <summary>
        /// Shared abort flag. True means no failure popup on Stopped and makes
        /// FinishServerConnection's wait loops quit. JoinServer's direct path clears it.
        /// </summary>
        public bool cancelled = false;

        /// <summary>
        /// Outside Menu, looks for ConsoleUI until found. When not paused, the "console" key
        /// toggles the console. Escape closes the popup first if it is visible. Otherwise, with no
        /// loading screen open, Escape or the "servermenu" key closes the menu, and "servermenu"
        /// opens it only in Menu or when chat, other UI, pause and console are all closed.
        /// </summary>
        void Update()
        {
            if (!ServerManager.console && SceneManager.GetActiveScene().name != "Menu")
                ServerManager.console = FindObjectOfType<ScheduleOne.UI.ConsoleUI>();
            if(!IsPaused())
            {
              if(kb != null && UnityEngine.Input.GetKeyDown(kb.GetKeybind("console")))
              {
                  if (!ServerManager.console) return;
                  ServerManager.console.SetIsOpen(!ServerManager.console.canvas.enabled);
              }
            }
            if (!connectUI)
            return;
            // Escape with the popup visible closes only the popup and leaves the menu open.
            if(IsShown && connectUI.GetComponent<CanvasGroup>().alpha > 0 && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                HideUI(connectUI.GetComponent<CanvasGroup>(), false, 0.1f);
            }else{
            // While a loading screen is open, neither key opens or closes the menu.
            if(LoadingScreen.Instance != null && LoadingScreen.Instance.IsOpen)return;
            if(IsShown && (UnityEngine.Input.GetKeyDown(KeyCode.Escape) || UnityEngine.Input.GetKeyDown(kb.GetKeybind("servermenu"))))
            {
                ToggleMenu(-1);
            }
            else if(kb && UnityEngine.Input.GetKeyDown(kb.GetKeybind("servermenu")) && (SceneManager.GetActiveScene().name == "Menu" || (!HChat.IsOpen && PlayerSingleton<PlayerCamera>.Instance.activeUIElements.Count == 0 && !IsPaused() && !ServerManager.console.canvas.enabled)))
                ToggleMenu(-1);
            }
        }

        private GameObject menu;
        private CanvasGroup canvasGroup;
        /// <summary>
        /// Set to the current time each time ToggleMenu hides the menu.
        /// </summary>
        public static DateTime lastClose = DateTime.Now;
        /// <summary>
        /// Target state of the menu. It changes at once, before any fade completes.
        /// </summary>
        public static bool IsShown = false;
        /// <summary>
        /// Bound to the SDS_RegisterOnline toggles. Gates lobby creation and heartbeats in Main.
        /// </summary>
        public static bool registerOnline = false;
        /// <summary>
        /// Created in Start before CreateMenu, which registers the four named bindings on it.
        /// Update and ToggleMenu read and cancel through it.
        /// </summary>
        public static HKeybindManager kb;
        /// <summary>
        /// When false, server entries whose name ends in "(steam)" stay hidden in
        /// UpdateServerSearch.
        /// </summary>
        public bool ShowSelfHosted = true;

        private GameObject DirectConnectPage;
        private GameObject ServerListPage;
        private GameObject RecentServersPage;
        public GameObject SettingsPage;

        private GameObject connectUI;
        private GameObject recentServersListParent;
        private GameObject noHistoryText;
        private GameObject serverListParent;
        private GameObject serverListItemPrefab;
        private GameObject noServerText;
        private InputField serversSearchbar;
        public static ModUpdater modUpdater;

        /// <summary>
        /// Loads the bundle, instantiates the menu hidden, finds the four pages, and wires toggles,
        /// tabs, buttons, search bars and the IP field. It then starts a server-list fetch, creates
        /// the chat and sets up voice settings. For each toggle, isOn is set before AddListener so
        /// loading does not fire the listener, and the initial value is then applied directly.
        /// </summary>
        public void CreateMenu()
        {
            assetBundle = AssetBundle.LoadFromMemory(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.draderio.assets"));
            if (assetBundle == null)
            {
                Doorstop.Entrypoint.HLogger.LogError("Failed to load asset bundle.");
                return;
            }
            GameObject prefab = assetBundle.LoadAsset<GameObject>("DalviraMenu");
            if (prefab == null)
            {
                Doorstop.Entrypoint.HLogger.LogError("Failed to load prefab from asset bundle.");
                return;
            }

            menu = Instantiate(prefab, this.transform);
            menu.name = "DalviraMenu";
            canvasGroup = menu.GetComponent<CanvasGroup>();
            // The instant path sets alpha to 0 and turns off interaction at once, so the menu
            // never flashes at startup.
            HideUI(canvasGroup, true, 0.1f);
            // FindGOByName searches the whole subtree, while Transform.Find then looks only at
            // direct children of Pages.
            DirectConnectPage = FindGOByName(menu, "Pages").transform.Find("DirectConnect").gameObject;
            ServerListPage = FindGOByName(menu, "Pages").transform.Find("Servers").gameObject;
            RecentServersPage = FindGOByName(menu, "Pages").transform.Find("RecentServers").gameObject;
            SettingsPage = FindGOByName(menu, "Pages").transform.Find("Settings").gameObject;

            Toggle showSelfHostedToggle = FindGOByName(ServerListPage, "ShowSelfHosted").GetComponentInChildren<Toggle>();
            showSelfHostedToggle.isOn = PlayerPrefs.GetInt("SDS_ShowSelfHosted", 1) == 1;
            showSelfHostedToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_ShowSelfHosted", value ? 1 : 0);
                ShowSelfHosted = value;
                UpdateServerSearch();
            });
            ShowSelfHosted = showSelfHostedToggle.isOn;

            ScrollRect changelogScrollview = FindGOByName(SettingsPage, "Changelog").GetComponentInChildren<ScrollRect>();
            // The changelog is an embedded resource decoded as UTF-8.
            string changelog = Encoding.UTF8.GetString(GetEmbeddedFile("ClientChangelog"));
            changelogScrollview.GetComponentInChildren<Text>().text = changelog;
            // A normalized position of 1 scrolls the changelog to its top.
            changelogScrollview.verticalNormalizedPosition = 1f;

            connectUI = FindGOByName(menu, "ServerConnectInfo").gameObject;
            HideUI(connectUI.GetComponent<CanvasGroup>(), true, 0.1f);

            FindGOByName(connectUI, "Close").GetComponent<Button>().onClick.AddListener(() => {
                // The popup's current text decides what Close does. For the "already connected"
                // message it only hides the popup. For anything else it also abandons the attempt:
                // stops the client, clears connecting, sets cancelled and returns to the Steam
                // transport. The string must match JoinServer's message exactly.
                if (connectUI.GetComponentInChildren<Text>().text == "You are already connected to this party.")
                {
                    HideUI(connectUI.GetComponent<CanvasGroup>(), false, 0.1f);
                    return;
                }
                HideUI(connectUI.GetComponent<CanvasGroup>(), false, 0.1f);
                connecting = false;
                cancelled = true;
                InstanceFinder.ClientManager.StopConnection();
                ServerManager.ForceTugboatConnect = false;
                Multipass mp = InstanceFinder.TransportManager.Transport as Multipass;
                mp.SetClientTransport<FishySteamworks.FishySteamworks>();
            });
            
            // Each binding takes a name, the button used to rebind it, and a default key. Other
            // code looks the bindings up by these names.
            kb.RegisterKeybind("textchat", FindGOByName(FindGOByName(SettingsPage, "KeybindSettings"), "TextChatKeybind").GetComponentInChildren<Button>(), KeyCode.Return);
            kb.RegisterKeybind("servermenu", FindGOByName(FindGOByName(SettingsPage, "KeybindSettings"), "ServerMenuKeybind").GetComponentInChildren<Button>(), KeyCode.F9);
            kb.RegisterKeybind("console", FindGOByName(FindGOByName(SettingsPage, "KeybindSettings"), "AdditionalConsoleKeybind").GetComponentInChildren<Button>(), KeyCode.F10);
            kb.RegisterKeybind("voice_ptt", FindGOByName(FindGOByName(SettingsPage, "KeybindSettings"), "VoiceChatKeybind").GetComponentInChildren<Button>(), KeyCode.X);

            // The server list page starts selected, matching the UpdateSelectedTab(tabServerList)
            // call below.
            SetPageEnabled(ServerListPage);



            // A stored 1 means hide, so ToggleDalviraAd receives the inverse of the toggle.
            Toggle dalviraAdToggle = FindGOByName(FindGOByName(SettingsPage, "GeneralSettings"), "HideDalviraAd").GetComponentInChildren<Toggle>();
            dalviraAdToggle.isOn = PlayerPrefs.GetInt("SDS_DalviraAd", 0) == 1;
            dalviraAdToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_DalviraAd", value ? 1 : 0);
                ToggleDalviraAd(!value);
            });
            ToggleDalviraAd(!dalviraAdToggle.isOn);
            Toggle enableTextChatToggle = FindGOByName(FindGOByName(SettingsPage, "GeneralSettings"), "EnableCustomTextChat").GetComponentInChildren<Toggle>();
            enableTextChatToggle.isOn = PlayerPrefs.GetInt("SDS_CustomChat", 1) == 1;
            enableTextChatToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_CustomChat", value ? 1 : 0);
                HChat.Instance.ToggleEnabled(value);
            });
            Toggle errorsInChatToggle = FindGOByName(FindGOByName(SettingsPage, "DevSettings"), "ErrorsInChat").GetComponentInChildren<Toggle>();
            errorsInChatToggle.isOn = PlayerPrefs.GetInt("SDS_ErrorsInChat", 0) == 1;
            errorsInChatToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_ErrorsInChat", value ? 1 : 0);
                ErrorsInChat = value;
            });
            ErrorsInChat = errorsInChatToggle.isOn;

            GameObject tabDirectConnect = FindGOByName(menu, "Tabs").transform.Find("DirectConnect").gameObject;
            tabDirectConnect.GetComponent<Button>().onClick.AddListener(() =>
            {
                SetPageEnabled(DirectConnectPage);
                UpdateSelectedTab(tabDirectConnect);
            });
            GameObject tabServerList = FindGOByName(menu, "Tabs").transform.Find("Servers").gameObject;
            tabServerList.GetComponent<Button>().onClick.AddListener(() =>
            {
                SetPageEnabled(ServerListPage);
                UpdateSelectedTab(tabServerList);
            });
            GameObject tabRecentServersList = FindGOByName(menu, "Tabs").transform.Find("RecentServers").gameObject;
            tabRecentServersList.GetComponent<Button>().onClick.AddListener(() =>
            {
                SetPageEnabled(RecentServersPage);
                UpdateSelectedTab(tabRecentServersList);
                RefreshHistoryList();
            });
            GameObject tabSettings = FindGOByName(menu, "Tabs").transform.Find("Settings").gameObject;
            tabSettings.GetComponent<Button>().onClick.AddListener(() =>
            {
                SetPageEnabled(SettingsPage);
                UpdateSelectedTab(tabSettings);
            });

            // Opens an external page in the browser. UpdateSelectedTab skips this tab so it always
            // stays clickable.
            GameObject tabOnlineServerlist = FindGOByName(menu, "Tabs").transform.Find("OnlineServerlist").gameObject;
            tabOnlineServerlist.GetComponent<Button>().onClick.AddListener(() =>
            {
                Application.OpenURL("https://serverlist.example");
            });

            UpdateSelectedTab(tabServerList);

            FindGOByName(menu, "RentAServerBtn").GetComponent<Button>().onClick.AddListener(() =>
            {
                Application.OpenURL("https://draderio.com/schedule");
            });

            FindGOByName(ServerListPage, "RefreshBtn").GetComponent<Button>().onClick.AddListener(() =>
            {
                RefreshServerList();
            });

            FindGOByName(RecentServersPage, "ClearBtn").GetComponent<Button>().onClick.AddListener(() =>
            {
                // Stored history is cleared first, so the rebuild that follows shows the empty
                // state.
                ServerHistory.ClearHistory();
                RefreshHistoryList();
            });

            FindGOByName(RecentServersPage, "RefreshBtn").GetComponent<Button>().onClick.AddListener(() =>
            {
                RefreshHistoryList();
            });

            // Entries are created under this object. Their GameObject names serve as search keys.
            serverListParent = FindGOByName(ServerListPage, "Content").gameObject;
            serverListItemPrefab = assetBundle.LoadAsset<GameObject>("ServerEntry");
            noServerText = FindGOByName(ServerListPage, "NoServersText").gameObject;

            recentServersListParent = FindGOByName(RecentServersPage, "Content").gameObject;
            noHistoryText = FindGOByName(RecentServersPage, "NoServersText").gameObject;

            serversSearchbar = FindGOByName(ServerListPage, "Searchbar").GetComponent<InputField>();
            serversSearchbar.onValueChanged.AddListener((string text) =>
            {
                UpdateServerSearch();
            });

            InputField historySearchbar = FindGOByName(RecentServersPage, "Searchbar").GetComponent<InputField>();
            historySearchbar.onValueChanged.AddListener((string text) =>
            {
                UpdateHistorySearch();
            });

            InputField ipField = FindGOByName(DirectConnectPage, "IPField").GetComponent<InputField>();
            // The last submitted address is restored. Enter and the Connect button both save it
            // again before joining.
            if (PlayerPrefs.HasKey("SDS_DalviraServerIP"))
            {
                ipField.text = PlayerPrefs.GetString("SDS_DalviraServerIP");
            }
            ipField.onSubmit.AddListener((string text) =>
            {
                PlayerPrefs.SetString("SDS_DalviraServerIP", ipField.text);
                JoinServer(ipField.text);
            });
            Button connectButton_IP = FindGOByName(DirectConnectPage, "Connect").GetComponent<Button>();
            connectButton_IP.onClick.AddListener(() =>
            {
                PlayerPrefs.SetString("SDS_DalviraServerIP", ipField.text);
                JoinServer(ipField.text);
            });

            // The first fetch starts here and completes asynchronously after CreateMenu returns.
            RefreshServerList();

            CreateChat();

            InitVoiceChatSettings(SettingsPage);
        }

        /// <summary>
        /// Instance of the self indicator. Its children are named after the four dropdown
        /// positions, and only one is active at a time.
        /// </summary>
        public static CanvasGroup selfTalkIcon;
        /// <summary>
        /// Holds the prefab itself, not an instance.
        /// </summary>
        public static GameObject otherTalkIcon;
        /// <summary>
        /// Uses the same toggle pattern as CreateMenu. Each control reads its SDS_VoiceChat
        /// preference, pushes the value into VoiceChat, and writes it back on change.
        /// </summary>
        public void InitVoiceChatSettings(GameObject settingsPage)
        {
            selfTalkIcon = Instantiate(assetBundle.LoadAsset<GameObject>("SelfTalkIcon"), transform)
                .GetComponent<CanvasGroup>();
            otherTalkIcon = assetBundle.LoadAsset<GameObject>("PlayerTalkIcon");
            HideUI(selfTalkIcon, true, 0.1f);

            Toggle enableVoiceChatToggle = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "EnableVoiceChat").GetComponentInChildren<Toggle>();
            enableVoiceChatToggle.isOn = PlayerPrefs.GetInt("SDS_VoiceChatEnabled", 1) == 1;
            enableVoiceChatToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_VoiceChatEnabled", value ? 1 : 0);
                VoiceChat.ENABLED = value;
            });
            VoiceChat.ENABLED = enableVoiceChatToggle.isOn;

            Toggle showOthersIndicatorToggle = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "Nameplates").GetComponentInChildren<Toggle>();
            showOthersIndicatorToggle.isOn = PlayerPrefs.GetInt("SDS_VoiceChatNameplates", 1) == 1;
            showOthersIndicatorToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_VoiceChatNameplates", value ? 1 : 0);
                VoiceChat.SHOW_OTHERS_INDICATOR = value;
            });
            VoiceChat.SHOW_OTHERS_INDICATOR = showOthersIndicatorToggle.isOn;

            Toggle showSelfIndicatorToggle = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "ShowMeTalking").GetComponentInChildren<Toggle>();
            showSelfIndicatorToggle.isOn = PlayerPrefs.GetInt("SDS_VoiceChatSelfIndicator", 1) == 1;
            showSelfIndicatorToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_VoiceChatSelfIndicator", value ? 1 : 0);
                VoiceChat.SHOW_SELF_INDICATOR = value;
                VoiceChat.UpdateSelfIndicator();
            });
            VoiceChat.SHOW_SELF_INDICATOR = showSelfIndicatorToggle.isOn;

            // Options are rebuilt in a fixed order, and the stored index picks one. The selected
            // option's text must equal a child name of selfTalkIcon; every other child is turned
            // off.
            Dropdown selfIndicatorPosition = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "IndicatorPosition").GetComponentInChildren<Dropdown>();
            selfIndicatorPosition.ClearOptions();
            List<string> dropdownPositions = new List<string>() {
                "Bottom Right", "Bottom Left", "Top Right", "Top Left"
            };
            selfIndicatorPosition.AddOptions(dropdownPositions);
            // The value is set before the listener is added, so the loop below applies the initial
            // position.
            selfIndicatorPosition.value = PlayerPrefs.GetInt("SDS_VoiceChatSelfIndicatorPosition", 0);
            selfIndicatorPosition.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_VoiceChatSelfIndicatorPosition", value);
                // Enable the selected position and disable the others
                string position = selfIndicatorPosition.options[selfIndicatorPosition.value].text;
                foreach (Transform child in selfTalkIcon.transform)
                {
                    child.gameObject.SetActive(child.name == position);
                }
            });
            // Update the self indicator position
            string position = selfIndicatorPosition.options[selfIndicatorPosition.value].text;
            foreach (Transform child in selfTalkIcon.transform)
            {
                child.gameObject.SetActive(child.name == position);
            }

            Toggle alwaysTransmitToggle = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "AlwaysTransmit").GetComponentInChildren<Toggle>();
            alwaysTransmitToggle.isOn = PlayerPrefs.GetInt("SDS_VoiceChatAlwaysTransmit", 0) == 1;
            alwaysTransmitToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_VoiceChatAlwaysTransmit", value ? 1 : 0);
                VoiceChat.ALWAYS_TRANSMIT = value;
            });
            VoiceChat.ALWAYS_TRANSMIT = alwaysTransmitToggle.isOn;

            Dropdown micDropdown = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "Microphone").GetComponentInChildren<Dropdown>();
            micDropdown.ClearOptions();
            List<string> microphones = new List<string>();
            foreach (string mic in Microphone.devices) microphones.Add(mic);
            // With no devices, a single placeholder option is shown and the dropdown is disabled.
            // UpdateMicrophone is still called with index 0.
            if (microphones.Count == 0) {
                microphones.Add("No microphone found");
                micDropdown.interactable = false;
            }
            micDropdown.AddOptions(microphones);
            micDropdown.value = PlayerPrefs.GetInt("SDS_VoiceChatMicrophone", 0);
            micDropdown.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_VoiceChatMicrophone", value);
                VoiceChat.UpdateMicrophone(value);
            });
            VoiceChat.UpdateMicrophone(micDropdown.value);

            Slider inputVolumeSlider = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "InputVolume").GetComponentInChildren<Slider>();
            Text inputVolumeText = inputVolumeSlider.GetComponentInChildren<Text>();
            // Stored as an int, default 100. Float slider values are truncated, so 72.9 is stored
            // and shown as 72.
            inputVolumeSlider.value = PlayerPrefs.GetInt("SDS_VoiceChatVolumeInput", 100);
            inputVolumeSlider.onValueChanged.AddListener((value) =>
            {
                inputVolumeText.text = ((int)value).ToString();
                PlayerPrefs.SetInt("SDS_VoiceChatVolumeInput", (int)value);
                VoiceChat.UpdateInputVolume((int)value);
            });
            inputVolumeText.text = ((int)inputVolumeSlider.value).ToString();
            VoiceChat.UpdateInputVolume((int)inputVolumeSlider.value);

            Slider outputVolumeSlider = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "OutputVolume").GetComponentInChildren<Slider>();
            Text outputVolumeText = outputVolumeSlider.GetComponentInChildren<Text>();
            outputVolumeSlider.value = PlayerPrefs.GetInt("SDS_VoiceChatVolumeOutput", 100);
            outputVolumeSlider.onValueChanged.AddListener((value) =>
            {
                outputVolumeText.text = ((int)value).ToString();
                PlayerPrefs.SetInt("SDS_VoiceChatVolumeOutput", (int)value);
                VoiceChat.UpdateOutputVolume((int)value);
            });
            outputVolumeText.text = ((int)outputVolumeSlider.value).ToString();
            VoiceChat.UpdateOutputVolume((int)outputVolumeSlider.value);

            Toggle listenToSelfToggle = FindGOByName(FindGOByName(settingsPage, "VoiceChatSettings"), "ListenMyself").GetComponentInChildren<Toggle>();
            listenToSelfToggle.isOn = PlayerPrefs.GetInt("SDS_VoiceChatListenMyself", 0) == 1;
            listenToSelfToggle.onValueChanged.AddListener((value) =>
            {
                PlayerPrefs.SetInt("SDS_VoiceChatListenMyself", value ? 1 : 0);
                VoiceChat.listenSelf = value;
            });
            VoiceChat.listenSelf = listenToSelfToggle.isOn;
        }

        /// <summary>
        /// Shows or hides the Logo and Rent objects under BGNoClick.
        /// </summary>
        public void ToggleDalviraAd(bool isOn)
        {
            List<GameObject> dalviraObjects = [
            menu.transform.Find("BGNoClick").transform.Find("Logo").gameObject,
                menu.transform.Find("BGNoClick").transform.Find("Rent").gameObject,
            ];

            foreach (var obj in dalviraObjects)
            {
                if (obj != null)
                    obj.SetActive(isOn);
            }
        }

        /// <summary>
        /// The resource name is the assembly prefix plus the given filename. The whole stream is
        /// read with a single Read call.
        /// </summary>
        public static byte[] GetEmbeddedFile(string filename)
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("ScheduleDedicatedServerClientMod." + filename))
            {
                byte[] embed = new byte[resource.Length];
                resource.Read(embed, 0, embed.Length);
                return embed;
            }
        }

        /// <summary>
        /// Fades out each of the four pages that isn't the target and fades the target in. A
        /// pending rebind is cancelled first, so it can't capture keys pressed on another page.
        /// </summary>
        public void SetPageEnabled(GameObject page)
        {
            kb.CancelRegistering();
            if (page != DirectConnectPage)
                HideUI(DirectConnectPage.GetComponent<CanvasGroup>(), false, 0.1f);
            if (page != ServerListPage)
                HideUI(ServerListPage.GetComponent<CanvasGroup>(), false, 0.1f);
            if (page != RecentServersPage)
                HideUI(RecentServersPage.GetComponent<CanvasGroup>(), false, 0.1f);
            if (page != SettingsPage)
                HideUI(SettingsPage.GetComponent<CanvasGroup>(), false, 0.1f);
            ShowUI(page.GetComponent<CanvasGroup>(), false, 0.1f);
        }

        /// <summary>
        /// The chat canvas starts fully hidden. HChat is attached after the object is named.
        /// </summary>
        public void CreateChat()
        {
            GameObject asset = assetBundle.LoadAsset<GameObject>("DalviraChat");
            GameObject textChat = Instantiate(asset, this.transform);
            HideUI(textChat.GetComponent<CanvasGroup>(), true, 0.1f);
            textChat.name = "DalviraChat";
            textChat.AddComponent<HChat>();
        }

        /// <summary>
        /// Matches a case-insensitive substring of each entry's GameObject name, which is either
        /// ip:port or a looked-up server name. An empty search matches every entry.
        /// </summary>
        public void UpdateHistorySearch()
        {
            string searchText = FindGOByName(RecentServersPage, "Searchbar").GetComponent<InputField>().text;
            int visibleHistory = 0;
            foreach (RectTransform child in recentServersListParent.transform)
            {
                if (child.name.ToLower().Contains(searchText.ToLower()))
                {
                    child.gameObject.SetActive(true);
                    visibleHistory++;
                }
                else
                    child.gameObject.SetActive(false);
            }
            if (visibleHistory == 0)
                SetNoHistoryText("No recent servers found.");
            else
                SetNoHistoryText();
        }

        /// <summary>
        /// The "(steam)" check comes first, so a hidden self-hosted entry stays hidden even when it
        /// matches. For example, "Farm (Steam)" lowercases to a name ending in "(steam)". Hidden
        /// entries don't count, so if every entry is hidden the page says "No servers found."
        /// </summary>
        public void UpdateServerSearch()
        {
            string searchText = FindGOByName(ServerListPage, "Searchbar").GetComponent<InputField>().text;
            int visibleServers = 0;
            foreach (RectTransform child in serverListParent.transform)
            {
                if (child.name.ToLower().EndsWith("(steam)") && !ShowSelfHosted)
                {
                    child.gameObject.SetActive(false);
                }
                else if (child.name.ToLower().Contains(searchText.ToLower()))
                {
                    child.gameObject.SetActive(true);
                    visibleServers++;
                }
                else
                    child.gameObject.SetActive(false);
            }
            if (visibleServers == 0)
                SetNoServerText("No servers found.");
            else
                SetNoServerText();
        }

        public void HistoryAddRecentServer(string ip_port)
        {
            DateTime now = DateTime.Now;
        }

        /// <summary>
        /// The selected tab is made non-interactable and all others interactable. OnlineServerlist
        /// is skipped.
        /// </summary>
        public void UpdateSelectedTab(GameObject selectedTab)
        {
            foreach (Transform child in FindGOByName(menu, "Tabs").transform)
            {
                if (child.name == "OnlineServerlist")
                    continue;
                if (child.gameObject == selectedTab)
                    child.GetComponent<Button>().interactable = false;
                else
                    child.GetComponent<Button>().interactable = true;
            }
        }

        /// <summary>
        /// Null hides the label; any string shows it with that text.
        /// </summary>
        public void SetNoHistoryText(string text = null)
        {
            noHistoryText.GetComponent<Text>().text = text;
            noHistoryText.SetActive(text != null);
        }

        public void SetNoServerText(string text = null)
        {
            noServerText.GetComponent<Text>().text = text;
            noServerText.SetActive(text != null);
        }

        int historyCount = 0;
        int serversCount = 0;

        /// <summary>
        /// Destroys the old entries and builds one per history record, newest lastPlayed first.
        /// Data cached from the last server list fetch is used when available; otherwise an async
        /// lookup fills the entry in later. Ends with the empty-state text and the current search
        /// filter.
        /// </summary>
        public void RefreshHistoryList()
        {
            SetNoHistoryText("Retrieving history...");
            historyCount = 0;
            foreach (Transform child in recentServersListParent.transform)
                Destroy(child.gameObject);

            var history = ServerHistory.GetHistory().OrderByDescending(x => x.lastPlayed).ToList();
            if (history != null)
            {
                foreach (ServerHistoryEntry server in history)
                {
                    // Cached data is matched on "ip:port" against lastRefresh, so entries added
                    // before any fetch start out as N/A.
                    ServerData serverData = lastRefresh.Find(x => x.ip + ":" + x.port == server.ip_port);

                    GameObject serverListItem = Instantiate(serverListItemPrefab, recentServersListParent.transform);
                    serverListItem.name = server.ip_port;
                    serverListItem.transform.Find("ServerName").GetComponent<Text>().text = serverData == null ? server.ip_port : serverData.servername;
                    serverListItem.transform.Find("Players").GetComponent<Text>().text = serverData == null ? "N/A" : $"{serverData.players}/{serverData.maxplayers}";
                    serverListItem.transform.Find("Days").GetComponent<Text>().text = serverData == null ? "N/A" : serverData.days.ToString();
                    serverListItem.transform.Find("IngameTime").GetComponent<Text>().text = serverData == null ? "N/A" : serverData.FormattedTime;
                    serverListItem.transform.Find("Whitelisted").GetComponent<Text>().text = serverData == null ? "N/A" : (serverData.whitelisted ? "<color=#ba3636>Yes</color>" : "No");
                    if (serverData != null && serverData.partnertext != null && !string.IsNullOrWhiteSpace(serverData.partnertext))
                        serverListItem.transform.Find("PartnerText").GetComponent<Text>().text = serverData.partnertext ?? "";
                    else
                        serverListItem.transform.Find("PartnerText").gameObject.SetActive(false);

                    // Entries without cached data get an unawaited ServerInfoGetter lookup, so the
                    // list finishes building first. On success the fields are filled; on a null
                    // result an Offline tag is appended to the name.
                    if (serverData == null)
                    {
                        Action CheckServer = async () =>
                        {
                            ServerInfoGetter sig = new ServerInfoGetter(SERVER_URL, server.ip_port);
                            serverData = await sig.GetServer();
                            if (serverData != null)
                            {
                                // The entry is renamed to the stripped server name, so history
                                // search matches the name rather than ip:port.
                                serverListItem.name = StripRichText(serverData.servername);
                                serverListItem.transform.Find("ServerName").GetComponent<Text>().text = serverData.servername;
                                serverListItem.transform.Find("Players").GetComponent<Text>().text = $"{serverData.players}/{serverData.maxplayers}";
                                serverListItem.transform.Find("Days").GetComponent<Text>().text = serverData.days.ToString();
                                serverListItem.transform.Find("IngameTime").GetComponent<Text>().text = serverData.FormattedTime;
                                serverListItem.transform.Find("Whitelisted").GetComponent<Text>().text = serverData.whitelisted ? "<color=#ba3636>Yes</color>" : "No";
                                if (serverData != null && serverData.partnertext != null && !string.IsNullOrWhiteSpace(serverData.partnertext))
                                {
                                    serverListItem.transform.Find("PartnerText").gameObject.SetActive(true);
                                    serverListItem.transform.Find("PartnerText").GetComponent<Text>().text = serverData.partnertext ?? "";
                                }
                                else
                                    serverListItem.transform.Find("PartnerText").gameObject.SetActive(false);
                            }
                            else
                            {
                                serverListItem.transform.Find("ServerName").GetComponent<Text>().text += " <color=#a83232>(Offline)</color>";
                            }
                        };

                        CheckServer();
                    }
                    // Captured when the entry is built. A lookup that finishes later doesn't
                    // change the name passed to JoinServer.
                    string ip = server.ip_port;
                    string servername = serverData == null ? server.ip_port : serverData.servername;
                    serverListItem.transform.Find("Connect").GetComponent<Button>().onClick.AddListener(() =>
                    {
                        JoinServer(ip, servername);
                    });
                    historyCount++;
                }
            }
            if (historyCount == 0)
                SetNoHistoryText("No recent servers found.");
            else
                SetNoHistoryText();
            UpdateHistorySearch();
        }

        /// <summary>
        /// Clears the list, then awaits ServerFetcher.GetServers. A null result leaves the list
        /// empty with "No servers found." Otherwise the method marks whitelist names, sorts, caches
        /// the result in lastRefresh, and builds one entry per server.
        /// </summary>
        public async void RefreshServerList()
        {
            SetNoServerText("Retrieving servers...");
            serversCount = 0;
            foreach (Transform child in serverListParent.transform)
                Destroy(child.gameObject);
            ServerFetcher client = new ServerFetcher(SERVER_URL);
            List<ServerData> servers = await client.GetServers();
            if (servers != null)
            {
                foreach (ServerData server in servers)
                {
                    // The suffix becomes a flag: for example, "Farm | Whitelist" is shown as
                    // "Farm" with whitelisted set to true.
                    if (server.servername.EndsWith(" | Whitelist"))
                    {
                        server.whitelisted = true;
                        server.servername = server.servername.Replace(" | Whitelist", "");
                    }
                }
                // sort the servers by player count ensuring that servers with 0 players are always at the bottom and servers whose name starts with "A DradeRio" are always at the bottom of the 0 player servers
                servers.Sort((a, b) =>
                {
                    // True only for names with the fixed prefix and zero players. For example,
                    // counts 0, 5 and a prefixed 0 sort as 5, 0, then the prefixed 0.
                    bool aIsDalvira = a.servername.StartsWith("A DradeRio") && a.players == 0;
                    bool bIsDalvira = b.servername.StartsWith("A DradeRio") && b.players == 0;

                    if (aIsDalvira != bIsDalvira)
                    {
                        // if a is DradeRio and has 0 players, it goes after b
                        return aIsDalvira ? 1 : -1;
                    }

                    // otherwise sort by players in descending order
                    return b.players.CompareTo(a.players);
                });
                // LINQ ordering is stable, so servers with partner text move to the top and both
                // groups keep the player order from Sort. A non-null blank partnertext still
                // counts here, although its label is hidden below.
                servers = servers.OrderByDescending(x => x.partnertext != null).ToList();
                lastRefresh = servers;
                // The placeholder count includes self-hosted servers, even when they are hidden.
                serversSearchbar.placeholder.GetComponent<Text>().text = "Search one of the " + lastRefresh.Count.ToString() + " servers...";
                foreach (ServerData server in servers)
                {
                    GameObject serverListItem = Instantiate(serverListItemPrefab, serverListParent.transform);
                    serverListItem.name = StripRichText(server.servername);
                    serverListItem.transform.Find("ServerName").GetComponent<Text>().text = server.servername;
                    serverListItem.transform.Find("Players").GetComponent<Text>().text = $"{server.players}/{server.maxplayers}";
                    serverListItem.transform.Find("Days").GetComponent<Text>().text = server.days.ToString();
                    serverListItem.transform.Find("IngameTime").GetComponent<Text>().text = server.FormattedTime;
                    serverListItem.transform.Find("Whitelisted").GetComponent<Text>().text = server.whitelisted ? "<color=#ba3636>Yes</color>" : "No";
                    if (server.partnertext != null && !string.IsNullOrWhiteSpace(server.partnertext))
                        serverListItem.transform.Find("PartnerText").GetComponent<Text>().text = server.partnertext ?? "";
                    else
                        serverListItem.transform.Find("PartnerText").gameObject.SetActive(false);

                    // Copied per iteration so each click handler keeps its own entry's values.
                    bool steam = server.steam;
                    string steamid = server.steamid;
                    string ip = server.ip;
                    string port = server.port;
                    string servername = server.servername;
                    serverListItem.transform.Find("Connect").GetComponent<Button>().onClick.AddListener(() =>
                    {
                        // The IPv6 loopback is rewritten because JoinServer needs a dot or
                        // "localhost" to take the direct IP path.
                        if (ip == "::1")
                            ip = "localhost";
                        // Steam entries pass their steamid, which JoinServer sends down the lobby
                        // path; others pass ip:port.
                        JoinServer(steam ? steamid : ip + ":" + port, servername);
                    });
                    serversCount++;
                }
            }
            if (serversCount == 0)
                SetNoServerText("No servers found.");
            else
                SetNoServerText();
            UpdateServerSearch();
        }

        /// <summary>
        /// Removes everything from a "&lt;" to the next "&gt;": for example,
        /// "&lt;b&gt;Farm&lt;/b&gt;" becomes "Farm". Null or empty input is returned unchanged.
        /// </summary>
        public static string StripRichText(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input; // Return the input if it's null or empty
            }

            string pattern = @"<[^>]*>"; // Regex pattern to match any rich text tags
            return Regex.Replace(input, pattern, string.Empty); // Replace the tags with an empty string
        }

        /// <summary>
        /// Replaced on each non-null fetch. RefreshHistoryList looks up history entries in it.
        /// </summary>
        public List<ServerData> lastRefresh = new List<ServerData>();



        /// <summary>
        /// Hides the menu and runs ForceDisconnect, then polls every 1 ms until Cleanup has
        /// finished and Tugboat reads Stopped. After 0.5 s it reopens the menu, and after 2 s more
        /// it calls JoinServer, now from the Menu scene.
        /// </summary>
        public async void StartLateConnect(string ip, string name = null)
        {
            ToggleMenu(0);
            ForceDisconnect();
            while (!fullyDisconnected || currentState != LocalConnectionState.Stopped)
            {
                await Task.Delay(1);
            }
            await Task.Delay(500);
            ToggleMenu(1);
            await Task.Delay(2000);
            JoinServer(ip, name);
        }

        public async void JoinServer(string ip, string name = null)
        {
            Lobby lobby = Singleton<Lobby>.Instance;
            // An id equal to the current lobby id only shows the popup.
            if (ip == lobby.LobbyID.ToString())
            {
                ShowConnectInfo("You are already connected to this party.");
                return;
            }
            string displayName = name ?? ip;           // default name
            // Outside Menu, cancelled is set so the Stopped state caused by leaving shows no
            // failure popup, and the join is redone from the menu.
            if (SceneManager.GetActiveScene().name != "Menu")
            {
                cancelled = true;
                ShowConnectInfo($"Connecting to {displayName}...");
                await Task.Delay(500);
                StartLateConnect(ip, name);
                return;
            }
            if (connecting)
            {
                Debug.Log("Already connecting to a server.");
                return;
            }
            // Routing rule: input with no dot, longer than 8 characters in all, whose host (before
            // any ":port") is not "localhost" is treated as a Steam lobby ID, for example
            // "109775240000000000". Anything else goes to the direct IP path below.
            if (!ip.Contains(".") && ip.Split(':')[0].ToLower() != "localhost" && ip.Length > 8)
            {
                ShowConnectInfo($"Connecting to {displayName}...");
                ServerManager.ForceTugboatConnect = false;
                Multipass _mp = InstanceFinder.TransportManager.Transport as Multipass;
                _mp.SetClientTransport<FishySteamworks.FishySteamworks>();
                await Task.Delay(200);
                ToggleMenu(0);
                // Parsing happens only after the transport switch and menu close. Non-numeric
                // input or 0 opens the menu again with an "Invalid Lobby ID." popup and never
                // reaches JoinLobby.
                if (!ulong.TryParse(ip, out ulong lobbyId) || lobbyId == 0)
                {
                    ToggleMenu(1);
                    ShowConnectInfo("Invalid Lobby ID.");
                    return;
                }
                // The join goes on in Steam: the popup is put away so that it isn't there when the
                // menu opens again, where its Close would end the game joined.
                HideUI(connectUI.GetComponent<CanvasGroup>(), true, 0.1f);
                SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
                return;
            }
            // Past the Steam branch, input needs a dot or a "localhost" host. Anything else, such
            // as "abc", returns without any message.
            if (string.IsNullOrWhiteSpace(ip) || (!ip.Contains(".") && ip.Split(':')[0].ToLower() != "localhost")) return;
            if (ip.Contains(":"))
            {
                string[] parts = ip.Split(':');
                if (parts.Length == 2)
                {
                    if (int.TryParse(parts[1], out int port))
                    {
                        ServerManager.UDPPort = port;
                    }
                    ServerManager.requestedIp = parts[0];
                }

            }
            else
            {
                // With no port given, 38465 is used.
                ServerManager.UDPPort = 38465;
                ServerManager.requestedIp = ip;
            }
            // A new attempt starts with cancelled false, so a failure now shows a popup.
            connecting = true;
            authTicketSent = false;
            cancelled = false;
            ServerManager.ForceTugboatConnect = true;
            var mp = InstanceFinder.TransportManager.Transport as Multipass;
            mp.SetClientTransport<Tugboat>();
            ShowConnectInfo($"Connecting to {displayName}...");
            // The previous client connection is stopped, and after 0.5 s a new one starts on
            // Tugboat. Its outcome arrives through OnNetworkState.
            InstanceFinder.ClientManager.StopConnection();
            await Task.Delay(500);
            InstanceFinder.ClientManager.StartConnection();
            // The raw input is recorded before the connection result is known.
            ServerHistory.AddToHistory(ip);
            RefreshHistoryList();
        }

        /// <summary>
        /// Fades the popup in and sets its first Text child, which the Close handler also reads.
        /// </summary>
        public void ShowConnectInfo(string message)
        {
            ShowUI(connectUI.GetComponent<CanvasGroup>(), false, 0.1f);
            connectUI.GetComponentInChildren<Text>().text = message;
        }

        /// <summary>
        /// Depth-first, pre-order search: the first match wins, the parent itself is not checked,
        /// and null is returned when nothing matches.
        /// </summary>
        public static GameObject FindGOByName(GameObject parent, string name)
        {
            foreach (Transform child in parent.transform)
            {
                if (child.name == name)
                    return child.gameObject;
                GameObject result = FindGOByName(child.gameObject, name);
                if (result != null)
                    return result;
            }
            return null;
        }


        /// <summary>
        /// Calls ServerManager.SendAuthTicket once per second until a call returns without
        /// throwing; exceptions are swallowed. There is no retry limit.
        /// </summary>
        public async void SendAuthTicket()
        {
            while (!authTicketSent)
            {
                try
                {
                    ServerManager.SendAuthTicket();
                    authTicketSent = true;
                }
                catch { }
                await Task.Delay(1000);
            }
        }


        /// <summary>
        /// Client-side load. It resets LoadManager, opens the loading screen, fires
        /// onPreSceneChange, and waits for Main. Then it fires onPreLoad, starts auth, waits for
        /// the local player and its data, pauses 2 s, fires onLoadComplete and closes. Each wait
        /// polls every 1 ms, and if cancelled becomes true it clears the flag, resets LoadStatus,
        /// closes the loading screen and returns.
        /// </summary>
        public async void FinishServerConnection()
        {
            LoadManager lm = Singleton<LoadManager>.Instance;
            // Clears the save info and folder path, so nothing from a local save carries into the
            // networked session.
            lm.ActiveSaveInfo = null;
            lm.IsLoading = true;
            lm.TimeSinceGameLoaded = 0f;
            lm.LoadedGameFolderPath = string.Empty;
            lm.LoadStatus = LoadManager.ELoadStatus.LoadingScene;

            LoadingScreen.Instance.Open();

            try
            {
                lm.onPreSceneChange?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError("An error occured in onPreSceneChange: " + ex);
            }
            lm.CleanUp();

            while (SceneManager.GetActiveScene().name != "Main")
            {
                await Task.Delay(1);
                if (cancelled)
                {
                    cancelled = false;
                    lm.LoadStatus = LoadManager.ELoadStatus.None;
                    LoadingScreen.Instance.Close();
                    return;
                }
            }
            Debug.Log("Scene loaded: " + SceneManager.GetActiveScene().name);

            try
            {
                lm.onPreLoad?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError("An error occured in onPreLoad: " + ex);
            }

            // Not awaited. The ticket loop runs alongside, starting after Main is active and
            // onPreLoad has run.
            SendAuthTicket();
            lm.LoadStatus = LoadManager.ELoadStatus.SpawningPlayer;

            while (Player.Local == null)
            {
                await Task.Delay(1);
                if (cancelled)
                {
                    cancelled = false;
                    lm.LoadStatus = LoadManager.ELoadStatus.None;
                    LoadingScreen.Instance.Close();
                    return;
                }
            }
            Debug.Log("Local player spawned");

            lm.LoadStatus = LoadManager.ELoadStatus.LoadingData;

            while (!Player.Local.playerDataRetrieveReturned)
            {
                await Task.Delay(1);
                if (cancelled)
                {
                    cancelled = false;
                    lm.LoadStatus = LoadManager.ELoadStatus.None;
                    LoadingScreen.Instance.Close();
                    return;
                }
            }
            Debug.Log("Player data retrieved");

            lm.LoadStatus = LoadManager.ELoadStatus.Initializing;
            // A fixed 2 s pause comes before onLoadComplete.
            await Task.Delay(2000);
            try
            {
                lm.onLoadComplete?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError("An error occured in onLoadComplete: " + ex);
            }
            lm.LoadStatus = LoadManager.ELoadStatus.None;
            Debug.Log("Game loaded as client");
            LoadingScreen.Instance.Close();
            lm.IsLoading = false;
            // IsGameLoaded is set last. The heartbeats start only once this flag is set.
            lm.IsGameLoaded = true;
        }

        /// <summary>
        /// Lowers alpha by speed on each step, with a 1 ms delay between steps; at 0.1 that is
        /// about ten steps. Any running animation on the same group is cancelled first. Interaction
        /// is turned off only at the end, so a fading panel still takes clicks until it is gone.
        /// </summary>
        public static async Task HideUI(CanvasGroup canvas, bool instant = false, float speed = 0.1f)
        {
            CancelExistingAnimation(canvas);

            var cts = new CancellationTokenSource();
            // Registered before the loop, so a later ShowUI or HideUI on this group can cancel it.
            _activeAnimations[canvas] = cts;

            try
            {
                if (instant)
                {
                    canvas.alpha = 0f;
                }
                else
                {
                    while (canvas.alpha > 0f && !cts.IsCancellationRequested)
                    {
                        canvas.alpha -= speed;
                        await Task.Delay(1, cts.Token);
                    }
                }

                // Ensure final state if not cancelled
                if (!cts.IsCancellationRequested)
                {
                    canvas.alpha = 0f;
                    canvas.interactable = false;
                    canvas.blocksRaycasts = false;
                }
            }
            catch (TaskCanceledException)
            {
                // Animation was cancelled - this is expected
            }
            finally
            {
                // Only removes its own entry. A newer animation that has replaced it keeps its
                // registration.
                if (_activeAnimations.TryGetValue(canvas, out var currentCts) && currentCts == cts)
                {
                    _activeAnimations.Remove(canvas);
                }
            }
        }

        /// <summary>
        /// Interaction turns on before the fade starts, so the panel takes input while it is still
        /// faint.
        /// </summary>
        public static async Task ShowUI(CanvasGroup canvas, bool instant = false, float speed = 0.1f)
        {
            CancelExistingAnimation(canvas);

            var cts = new CancellationTokenSource();
            _activeAnimations[canvas] = cts;

            canvas.interactable = true;
            canvas.blocksRaycasts = true;

            try
            {
                if (instant)
                {
                    canvas.alpha = 1f;
                }
                else
                {
                    while (canvas.alpha < 1f && !cts.IsCancellationRequested)
                    {
                        canvas.alpha += speed;
                        await Task.Delay(1, cts.Token);
                    }
                }

                // Ensure final state if not cancelled
                if (!cts.IsCancellationRequested)
                {
                    canvas.alpha = 1f;
                }
            }
            catch (TaskCanceledException)
            {
                // Animation was cancelled - this is expected
            }
            finally
            {
                if (_activeAnimations.TryGetValue(canvas, out var currentCts) && currentCts == cts)
                {
                    _activeAnimations.Remove(canvas);
                }
            }
        }

        /// <summary>
        /// Cancels, disposes and unregisters the running animation. The cancelled loop stops at its
        /// next check and leaves alpha wherever it was.
        /// </summary>
        private static void CancelExistingAnimation(CanvasGroup canvas)
        {
            if (_activeAnimations.TryGetValue(canvas, out var existingCts))
            {
                existingCts.Cancel();
                existingCts.Dispose();
                _activeAnimations.Remove(canvas);
            }
        }

        // Track active animations: CanvasGroup -> CancellationTokenSource
        private static Dictionary<CanvasGroup, CancellationTokenSource> _activeAnimations = new Dictionary<CanvasGroup, CancellationTokenSource>();
    }
}
