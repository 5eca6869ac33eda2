/*
 * Builds and drives an in-game menu for joining dedicated servers. It clones a button into the
 * main menu, loads the menu and chat prefabs from an embedded asset bundle, wires up tabs,
 * settings toggles, keybinds and search bars, and fills the server and recent-server lists from a
 * remote listing. A join switches the client transport to Tugboat and starts the connection.
 * Tugboat's connection-state callback then runs OnNetworkState, which either replays the game's
 * load sequence in FinishServerConnection or tears down through ForceDisconnect and restores the
 * Steam transport. The flags connecting, cancelled, fullyDisconnected and currentState are shared
 * across these async paths, and every panel fades through ShowUI and HideUI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Doorstop.Entrypoint;
using FishNet;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using FishySteamworks;
using ScheduleOne.Audio;
using ScheduleOne.DevUtilities;
using ScheduleOne.Persistence;
using ScheduleOne.PlayerScripts;
using ScheduleOne.UI;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ScheduleDedicatedServerClientMod.Repeat2;

public class DalviraServerMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Start and read by static helpers such as OnHMessage, ShowCursor and HideCursor, so
    /// those helpers need Start to have run first.
    /// </summary>
    public static DalviraServerMenu Instance;
    public AssetBundle assetBundle;
    public static ModUpdater modUpdater;
    /// <summary>
    /// Created in Start before CreateMenu runs, because CreateMenu registers its keybinds on it and
    /// Update reads them every frame.
    /// </summary>
    public static HKeybindManager kb;
    /// <summary>
    /// Mirrors the dev-settings toggle; CreateMenu loads it from PlayerPrefs and the toggle's
    /// listener keeps it in step.
    /// </summary>
    public static bool ErrorsInChat = false;
    /// <summary>
    /// Updated each time ToggleMenu hides the menu; nothing in this class reads it back.
    /// </summary>
    public static DateTime lastClose = DateTime.Now;

    /// <summary>
    /// Root instance of the menu prefab, parented under this component; every page and tab lookup
    /// searches below it.
    /// </summary>
    private GameObject menu;
    private CanvasGroup canvasGroup;
    private GameObject DirectConnectPage;
    private GameObject ServerListPage;
    private GameObject RecentServersPage;
    public GameObject SettingsPage;
    /// <summary>
    /// Overlay that shows connection status text; its CanvasGroup alpha tells Update whether it is
    /// visible.
    /// </summary>
    private GameObject connectUI;
    private GameObject recentServersListParent;
    private GameObject noHistoryText;
    private GameObject serverListParent;
    private GameObject serverListItemPrefab;
    private GameObject noServerText;
    private InputField serversSearchbar;

    /// <summary>
    /// Handles incoming string commands; only "disconnect_reason" is acted on, and any other
    /// command is ignored.
    /// </summary>
    public static void OnHMessage(string command, string data)
    {
        switch (command)
        {
            case "disconnect_reason":
                // Stored here so that the next Stopped state shows this text in place of the
                // generic failure message.
                Instance.disconnect_reason = data;
                break;
        }
    }
    /// <summary>
    /// Consumed once: OnNetworkState shows it and then sets it back to null.
    /// </summary>
    public string disconnect_reason = null;
    /// <summary>
    /// Guards JoinServer against a second join while one is in progress; it is cleared when the
    /// connection stops or the user closes the connect overlay.
    /// </summary>
    private bool connecting = false;

    // a certificate handler that validates the certificate chain
    public class HttpCertHandler : CertificateHandler
    {
        /// <summary>
        /// Unity calls this to judge a server certificate for a UnityWebRequest. The raw bytes are
        /// parsed into an X509Certificate2, and the result is whether a chain can be built for it
        /// under the default chain policy.
        /// </summary>
        protected override bool ValidateCertificate(byte[] certificateData)
        {
            try
            {
                using (var certificate = new X509Certificate2(certificateData))
                using (var chain = new X509Chain())
                {
                    // Build returns false when no valid chain can be formed, and that rejects the
                    // certificate.
                    return chain.Build(certificate);
                }
            }
            catch
            {
                // Bytes that fail to parse, or any other error from the chain build, also reject
                // the certificate and do not throw.
                return false;
            }
        }
    }

    /// <summary>
    /// Order matters here: Instance and kb have to exist before CreateMenu runs, because CreateMenu
    /// registers keybinds and its listeners use Instance.
    /// </summary>
    private async void Start()
    {
        Instance = this;

        kb = gameObject.AddComponent<HKeybindManager>();

        // When the menu scene reloads, the cloned main-menu button is lost; this handler puts it
        // back.
        SceneManager.activeSceneChanged += SceneManager_activeSceneChanged;
        AddMenuButton();

        CreateMenu();

        modUpdater = gameObject.AddComponent<ModUpdater>();

        // Assumes the active transport is a Multipass that holds a Tugboat. The callback below
        // sees only Tugboat's client states, which are the ones used for server joins.
        Multipass mp = InstanceFinder.TransportManager.Transport as Multipass;
        Tugboat tb = mp.GetTransport<Tugboat>();
        tb.OnClientConnectionState += (FishNet.Transporting.ClientConnectionStateArgs state) =>
        {
            // OnNetworkState runs before currentState is updated, so inside it currentState still
            // holds the previous state.
            OnNetworkState(state.ConnectionState);
            currentState = state.ConnectionState;
        };
    }

    /// <summary>
    /// Only the "Menu" scene needs attention; the lookup by name keeps a second button from being
    /// added if one survived.
    /// </summary>
    private void SceneManager_activeSceneChanged(Scene previousScene, Scene newScene)
    {
        switch (newScene.name)
        {
            case "Menu":
                // check if button exists
                if (!GameObject.Find("DalviraButton"))
                    // instantiate button
                    AddMenuButton();
                break;
        }
    }

    /// <summary>
    /// Last client state reported by Tugboat; StartLateConnect polls it to wait for Stopped.
    /// </summary>
    private LocalConnectionState currentState = LocalConnectionState.Stopped;
    /// <summary>
    /// False while ForceDisconnect's teardown coroutine runs; set true at its very end, and
    /// StartLateConnect waits for that.
    /// </summary>
    private bool fullyDisconnected = false;
    /// <summary>
    /// Reacts to Tugboat client states. Stopping starts the teardown. Stopped reports a failure
    /// (unless cancelled) and resets the transport. Started hides the menus and begins the
    /// client-side load.
    /// </summary>
    private void OnNetworkState(LocalConnectionState newState)
    {
        // Stopping runs the whole teardown back to the menu scene, including the player-data save
        // for a non-host client.
        if (newState == LocalConnectionState.Stopping) {
            ForceDisconnect();
        }
        // The cancelled flag keeps a failure message from showing when the stop came from the user
        // or from a rejoin.
        if (newState == LocalConnectionState.Stopped)
        {
            if ((currentState != LocalConnectionState.Started || currentState != LocalConnectionState.Stopping) && !cancelled)
            {
                // With no argument, ToggleMenu flips IsShown, so this opens the menu only when it
                // is hidden and the message appears on top of it.
                if (!IsShown)
                    ToggleMenu(-1);
                ShowConnectInfo(disconnect_reason??"The server connection failed or has been terminated.");
                disconnect_reason = null;
            }

            // Returns the client to the Steam transport for normal play. cancelled is set to true
            // so that any FinishServerConnection still waiting bails out at its next poll.
            ServerManager.ForceTugboatConnect = false;
            Multipass m = InstanceFinder.TransportManager.Transport as Multipass;
            m.SetClientTransport<FishySteamworks.FishySteamworks>();
            connecting = false;
            cancelled = true;
        }
        else if (newState == LocalConnectionState.Started)
        {
            // The connection is up, so the "Connecting..." overlay and the menu close before the
            // loading screen opens.
            HideUI(connectUI.GetComponent<CanvasGroup>());
            if (IsShown)
            ToggleMenu(-1);

            // Not awaited; it is async void and drives the load sequence on its own.
            FinishServerConnection();
        }
    }

    /// <summary>
    /// Returns the game to the main menu. It resets LoadManager and input state straight away, then
    /// runs a coroutine that saves, stops networking, loads the menu scene and sets
    /// fullyDisconnected.
    /// </summary>
    private void ForceDisconnect()
    {
        // Cleared first so that StartLateConnect cannot see a stale true from an earlier
        // disconnect.
        fullyDisconnected = false;

        LoadManager lm = Singleton<LoadManager>.Instance;

        // LoadHistory is static and may be null, so it is checked on its own, apart from the
        // LoadManager instance.
        if (LoadManager.LoadHistory != null)
            LoadManager.LoadHistory.Add("Exiting to menu");

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // lm may be missing, for example before the game's singletons exist, so every use of it is
        // guarded.
        if (lm) {
            lm.IsGameLoaded = false;
            lm.ActiveSaveInfo = null;
            lm.IsLoading = true;
        }

        // Restores normal time in case a pause or slow-motion left the scale changed.
        Time.timeScale = 1f;
        Singleton<MusicPlayer>.Instance?.StopAndDisableTracks();

        // Runs as a Unity coroutine on this component, so it stops if this GameObject is
        // destroyed.
        StartCoroutine(Disconnect());

        // Local iterator that carries out the teardown steps one frame-safe step at a time.
        IEnumerator<object> Disconnect() {
            LoadingScreen loadingScreen = Singleton<LoadingScreen>.Instance;

            // No loading screen is opened if the game is already in the menu, because no scene
            // change follows.
            if (SceneManager.GetActiveScene().name != "Menu")
                loadingScreen.Open(false);

            // save player data, if we're not the server
            if (!InstanceFinder.IsServer && Player.Local) {
                // Only a client that is not also the server asks the server to save its data
                // before the connection is dropped.
                Player.Local?.RequestSavePlayer();

                // wait until the player saved or 3 seconds has passed
                float timeOnWaitStart = Time.realtimeSinceStartup;
                // Caps the wait. If the save reply never comes, the wait ends after 3 real
                // seconds, and real time is used so the timeScale has no effect.
                float maxWait = 3f;
                yield return new WaitUntil(() => Player.Local.playerSaveRequestReturned || Time.realtimeSinceStartup - timeOnWaitStart > maxWait);
                Debug.Log("Player data saved");
                // Extra pause after the save so its reply can finish before the connection is
                // stopped.
                yield return new WaitForSecondsRealtime(1.25f);
            }
            // A failing subscriber to the pre-scene-change event is logged, and the teardown
            // carries on.
            try
            {
                if (lm.onPreSceneChange != null) lm.onPreSceneChange();
            }
            catch (Exception e)
            {
                Debug.LogError("Error invoking pre scene change event: " + e.Message);
            }

            Debug.Log("Pre scene change event invoked");

            // The server is stopped as well as the client, so a hosting player also shuts down
            // their server.
            InstanceFinder.NetworkManager?.ServerManager?.StopConnection(true);
            InstanceFinder.NetworkManager?.ClientManager?.StopConnection();

            Debug.Log("Connection stopped");

            // The active scene is read after stopping, and the menu scene is loaded only when it
            // is not already active.
            bool wasInMenu = SceneManager.GetActiveScene().name == "Menu";

            if (!wasInMenu) {
                AsyncOperation operation = SceneManager.LoadSceneAsync("Menu");
                // Yields once per frame until the async scene load reports done.
                while (!operation.isDone)
                {
                    yield return new WaitForEndOfFrame();
                }

                Debug.Log("Menu scene loaded");
            }

            // After returning to the menu, the save list is refreshed so the menu shows current
            // saves.
            if (lm)
                lm.RefreshSaveInfo();

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The half-second delay lets the menu scene settle before the loading screen is
            // removed.
            if (loadingScreen && loadingScreen.IsOpen) {
                yield return new WaitForSeconds(0.5f);
                loadingScreen?.Close();
            }

            if (lm)
                lm.IsLoading = false;

            // Marks the end of teardown; StartLateConnect needs this and a Stopped state before it
            // rejoins.
            fullyDisconnected = true;
        }
    }

    /// <summary>
    /// Waits for the game's MainMenu object, then clones its Continue button into a server-join
    /// button. Async void, so callers are not held up while it polls.
    /// </summary>
    private async void AddMenuButton()
    {
        GameObject mainMenu = GameObject.Find("MainMenu");
        // Polls about every millisecond until the main menu exists, which happens some time after
        // a scene change.
        while (!mainMenu)
        {
            await Task.Delay(1);
            mainMenu = GameObject.Find("MainMenu");
        }

        // Walks the fixed hierarchy MainMenu/Home/Bank; this throws if the game's menu layout
        // lacks any of these names.
        GameObject home = mainMenu.transform.Find("Home").gameObject;
        Transform bank = home.transform.Find("Bank").transform;
        Transform title = bank.Find("Title");
        Transform continueBtn = bank.Find("Continue");

        // instantiate button
        GameObject serverButton = Instantiate(continueBtn.gameObject, bank);

        // place button and move title up by 40
        serverButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -40);
        // The new button sits at y -40 and the title moves up by 40, which leaves room for the
        // extra entry.
        Vector2 titlePos = title.GetComponent<RectTransform>().anchoredPosition;
        title.GetComponent<RectTransform>().anchoredPosition = new Vector2(titlePos.x, titlePos.y + 40);


        // Sibling index 1 places the button just after the first child of Bank in layout and draw
        // order.
        serverButton.transform.SetSiblingIndex(1);
        serverButton.name = "DalviraButton";
        serverButton.GetComponentInChildren<TextMeshProUGUI>().text = "Join a dedicated server";
        // RGB channels given as 0–255 values divided by 255, because Color takes components in the
        // 0–1 range.
        serverButton.GetComponentInChildren<TextMeshProUGUI>().color = new Color(48f / 255f, 121f / 255f, 252f / 255f);

        // add listener
        serverButton.GetComponent<Button>().onClick = new Button.ButtonClickedEvent();
        // onClick was replaced just above, so the handlers copied from the Continue button are
        // gone and this listener is the only one.
        serverButton.GetComponent<Button>().onClick.AddListener(() =>
        {
            ToggleMenu();
        });
    }

    // variable to monitor if the menu is currently shown or not
    public static bool IsShown = false;
    /// <summary>
    /// force -1 toggles, 0 forces hidden and 1 forces shown. It first waits for any loading screen
    /// to close, then updates visibility, cursor and input capture together.
    /// </summary>
    public async void ToggleMenu(int force = -1) {
        // if loading screen is open, wait until it closes
        var loadingScreen = Singleton<LoadingScreen>.Instance;
        // Polls every 100 ms, so a toggle asked for during loading takes effect only after loading
        // ends.
        while (loadingScreen.IsOpen)
            await Task.Delay(100);
        
        // The flip happens first and force then overrides it; for example, with IsShown true,
        // force 1 flips it to false and then sets it back to true.
        IsShown = !IsShown;
        if (force == 0)
            IsShown = false;
        else if (force == 1)
            IsShown = true;

        // Ends any keybind capture in progress, so a key pressed while the menu closes is not
        // taken as a new binding.
        kb.CancelRegistering();

        if (IsShown) {
            ShowUI(canvasGroup);
        }
        else {
            HideUI(canvasGroup);
            lastClose = DateTime.Now;
        }

        // The main menu already has a free cursor, so player control is locked or unlocked only in
        // gameplay scenes.
        if (SceneManager.GetActiveScene().name != "Menu") {
            if (IsShown)
                ShowCursor();
            else
                HideCursor();
        }
    }

    /// <summary>
    /// Frees the mouse and freezes the player while a UI is open. It does nothing when any player
    /// singleton is missing, as in the main menu.
    /// </summary>
    public static void ShowCursor(string _name = null) {
        var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
        var playerMovement = PlayerSingleton<PlayerMovement>.Instance;
        var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
        if (playerCamera == null || playerMovement == null || playerInventory == null) return;

        PlayerSingleton<PlayerCamera>.Instance.SetCanLook(false);
        // The UI element key defaults to this GameObject's name; HideCursor must be given the same
        // key to remove it.
        PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement(_name??Instance.name);
        PlayerSingleton<PlayerCamera>.Instance.FreeMouse();
        PlayerSingleton<PlayerMovement>.Instance.canMove = false;
        PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(false);
    }

    /// <summary>
    /// Undoes ShowCursor: it removes the UI element key, locks the mouse and gives back movement
    /// and equipping.
    /// </summary>
    public static void HideCursor(string _name = null) {
        var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
        var playerMovement = PlayerSingleton<PlayerMovement>.Instance;
        var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
        if (playerCamera == null || playerMovement == null || playerInventory == null) return;

        // Looking around is restored only when the local player exists and is not in a vehicle, so
        // vehicle camera control is left untouched.
        if (Player.Local != null && Player.Local.CurrentVehicle == null)
            PlayerSingleton<PlayerCamera>.Instance.SetCanLook(true);
        
        PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement(_name??Instance.name);
        PlayerSingleton<PlayerCamera>.Instance.LockMouse();
        PlayerSingleton<PlayerMovement>.Instance.canMove = true;
        PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(true);
    }

    /// <summary>
    /// Returns false when the pause menu singleton does not exist, such as in the main menu.
    /// </summary>
    public static bool IsPaused() {
        var pauseMenu = Singleton<PauseMenu>.Instance;
        if (pauseMenu == null) return false;
        return pauseMenu.IsPaused;
    }

    /// <summary>
    /// Handles the console key, Escape and the server-menu key each frame. The connect overlay
    /// takes Escape first, and menu toggling is skipped while a loading screen is open.
    /// </summary>
    private void Update()
    {
        // The console is looked up lazily and only outside the menu scene, because it exists only
        // in gameplay.
        if (!ServerManager.console && SceneManager.GetActiveScene().name != "Menu")
            ServerManager.console = FindObjectOfType<ConsoleUI>();

        // The console key works only when the game is not paused and the key manager exists; it
        // flips the console between open and closed.
        if (!IsPaused() && kb != null && Input.GetKeyDown(kb.GetKeybind("console"))) {
            if (!ServerManager.console) return;
            ServerManager.console.SetIsOpen(!ServerManager.console.canvas.enabled);
        }

        // Until CreateMenu has found the connect overlay, nothing below can run.
        if (!connectUI) return;

        // Escape closes the connect overlay first and returns, so the same press does not also
        // close the menu.
        if (IsShown && connectUI.GetComponent<CanvasGroup>().alpha > 0 && Input.GetKeyDown(KeyCode.Escape))
        {
            HideUI(connectUI.GetComponent<CanvasGroup>());
            return;
        }

        // No menu toggling while the loading screen is up, which matches how ToggleMenu waits for
        // it.
        if (Singleton<LoadingScreen>.Instance != null && Singleton<LoadingScreen>.Instance.IsOpen)
            return;

        // With the menu open, Escape or the menu key closes it.
        if (IsShown && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(kb.GetKeybind("servermenu")))) {
            ToggleMenu();
        }
        else if (kb && Input.GetKeyDown(kb.GetKeybind("servermenu")) && (SceneManager.GetActiveScene().name == "Menu" || (!HChat.IsOpen && PlayerSingleton<PlayerCamera>.Instance.activeUIElements.Count == 0 && !IsPaused() && !ServerManager.console.canvas.enabled)))
        {
            // In gameplay the menu opens only when chat is closed, no other UI element is active,
            // the game is not paused and the console is hidden.
            ToggleMenu();
        }
    }

    /// <summary>
    /// Loads the menu prefab from the embedded asset bundle and finds its pages. It then wires
    /// every button, toggle, keybind and search bar, restores saved settings, starts the first
    /// server-list refresh and creates the chat.
    /// </summary>
    public void CreateMenu()
    {
        // The bundle comes from bytes embedded in the mod assembly, not from a file on disk.
        assetBundle = AssetBundle.LoadFromMemory(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.draderio.assets"));

        // If the bundle or prefab fails to load, the error is logged and setup stops, and the menu
        // fields stay null.
        if (assetBundle == null)
        {
            HLogger.LogError("Failed to load asset bundle.");
            return;
        }

        // load prefab from bundle
        GameObject prefab = assetBundle.LoadAsset<GameObject>("DalviraMenu");

        if (prefab == null)
        {
            HLogger.LogError("Failed to load prefab from asset bundle.");
            return;
        }

        // Parented to this component, so the menu lives and dies with it.
        menu = Instantiate(prefab, transform);
        menu.name = "DalviraMenu";

        canvasGroup = menu.GetComponent<CanvasGroup>();
        // Starts hidden at once, with alpha 0 and input disabled, so the menu never flashes on
        // screen at startup.
        HideUI(canvasGroup, true);

        // The four pages are searched for under "Pages"; SetPageEnabled expects all four to have
        // been found.
        DirectConnectPage = FindGOByName(menu, "Pages").transform.Find("DirectConnect").gameObject;
        ServerListPage = FindGOByName(menu, "Pages").transform.Find("Servers").gameObject;
        RecentServersPage = FindGOByName(menu, "Pages").transform.Find("RecentServers").gameObject;
        SettingsPage = FindGOByName(menu, "Pages").transform.Find("Settings").gameObject;

        var changelog = FindGOByName(SettingsPage, "Changelog").GetComponentInChildren<ScrollRect>();
        // The changelog is an embedded resource decoded as UTF-8.
        string versionChangelog = System.Text.Encoding.UTF8.GetString(GetEmbeddedFile("VersionChangelog"));
        changelog.GetComponentInChildren<Text>().text = versionChangelog;
        // A normalized position of 1 scrolls the changelog to its top.
        changelog.verticalNormalizedPosition = 1f;

        connectUI = FindGOByName(menu, "ServerConnectInfo").gameObject;
        HideUI(connectUI.GetComponent<CanvasGroup>(), true);
        // The Close button doubles as cancel. It stops the client connection and resets the
        // transport the same way a Stopped state does.
        FindGOByName(connectUI, "Close").GetComponent<Button>().onClick.AddListener(() => {
            HideUI(connectUI.GetComponent<CanvasGroup>());

            // cancelled stops OnNetworkState from showing a failure message, and it makes
            // FinishServerConnection's wait loops return.
            connecting = false;
            cancelled = true;
            InstanceFinder.ClientManager.StopConnection();
            ServerManager.ForceTugboatConnect = false;
            Multipass m = InstanceFinder.TransportManager.Transport as Multipass;
            m.SetClientTransport<FishySteamworks.FishySteamworks>();
        });

        // add keybinds
        kb.RegisterKeybind("textchat", FindGOByName(FindGOByName(SettingsPage, "KeybindSettings"), "TextChatKeybind").GetComponentInChildren<Button>(), KeyCode.Return);
        // Defaults are Return for text chat, F9 for the server menu and F10 for the extra console
        // key; Update reads these names back.
        kb.RegisterKeybind("servermenu", FindGOByName(FindGOByName(SettingsPage, "KeybindSettings"), "ServerMenuKeybind").GetComponentInChildren<Button>(), KeyCode.F9);
        kb.RegisterKeybind("console", FindGOByName(FindGOByName(SettingsPage, "KeybindSettings"), "AdditionalConsoleKeybind").GetComponentInChildren<Button>(), KeyCode.F10);

        // The server list is the page shown when the menu first opens.
        SetPageEnabled(ServerListPage);

        // Stored in PlayerPrefs as 1 (hidden) or 0, with 0 as the default, so the ad shows unless
        // the player turned it off.
        var hideAd = FindGOByName(FindGOByName(SettingsPage, "GeneralSettings"), "HideDalviraAd").GetComponentInChildren<Toggle>();
        // isOn is set before the listener is added, so loading the saved value does not write it
        // straight back.
        hideAd.isOn = PlayerPrefs.GetInt("SDS_DalviraAd", 0) == 1;
        hideAd.onValueChanged.AddListener((bool value) =>
        {
            PlayerPrefs.SetInt("SDS_DalviraAd", value ? 1 : 0);
            ToggleDalviraAd(!value);
        });
        // Applies the saved state once; otherwise it would only take effect when the toggle
        // changes.
        ToggleDalviraAd(!hideAd.isOn);

        // Custom chat defaults to on (1). Changes are saved and passed to HChat.Instance, which
        // exists only after CreateChat at the end of this method.
        var enableChat = FindGOByName(FindGOByName(SettingsPage, "GeneralSettings"), "EnableCustomTextChat").GetComponentInChildren<Toggle>();
        enableChat.isOn = PlayerPrefs.GetInt("SDS_CustomChat", 1) == 1;
        enableChat.onValueChanged.AddListener((bool value) =>
        {
            PlayerPrefs.SetInt("SDS_CustomChat", value ? 1 : 0);
            HChat.Instance.ToggleEnabled(value);
        });

        // Dev setting, off by default (0); its current value is copied into ErrorsInChat after the
        // listener is wired.
        var errorInChat = FindGOByName(FindGOByName(SettingsPage, "DevSettings"), "ErrorsInChat").GetComponentInChildren<Toggle>();
        errorInChat.isOn = PlayerPrefs.GetInt("SDS_ErrorsInChat", 0) == 1;
        errorInChat.onValueChanged.AddListener((bool value) =>
        {
            PlayerPrefs.SetInt("SDS_ErrorsInChat", value ? 1 : 0);
            ErrorsInChat = value;
        });
        ErrorsInChat = errorInChat.isOn;

        // Each tab shows its page and marks itself selected. The recent-servers tab also rebuilds
        // its list each time it is opened.
        var tabDirectConnect = FindGOByName(menu, "Tabs").transform.Find("DirectConnect").gameObject;
        tabDirectConnect.GetComponent<Button>().onClick.AddListener(() => {
            SetPageEnabled(DirectConnectPage);
            UpdateSelectedTab(tabDirectConnect);
        });
        var tabServerList = FindGOByName(menu, "Tabs").transform.Find("Servers").gameObject;
        tabServerList.GetComponent<Button>().onClick.AddListener(() => {
            SetPageEnabled(ServerListPage);
            UpdateSelectedTab(tabServerList);
        });

        var tabRecentServersList = FindGOByName(menu, "Tabs").transform.Find("RecentServers").gameObject;
        tabRecentServersList.GetComponent<Button>().onClick.AddListener(() => {
            SetPageEnabled(RecentServersPage);
            UpdateSelectedTab(tabRecentServersList);

            RefreshHistoryList();
        });

        var tabSettings = FindGOByName(menu, "Tabs").transform.Find("Settings").gameObject;
        tabSettings.GetComponent<Button>().onClick.AddListener(() => {
            SetPageEnabled(SettingsPage);
            UpdateSelectedTab(tabSettings);
        });

        // This tab only opens the server listing site in the system browser and never becomes the
        // selected tab.
        var tabOnlineServerlist = FindGOByName(menu, "Tabs").transform.Find("OnlineServerlist").gameObject;
        tabOnlineServerlist.GetComponent<Button>().onClick.AddListener(() => {
            Application.OpenURL("https://scheduleoneservers.com");
        });

        // Matches the initial page set by SetPageEnabled(ServerListPage) above.
        UpdateSelectedTab(tabServerList);

        // find rent button
        FindGOByName(menu, "RentAServerBtn").GetComponent<Button>().onClick.AddListener(() => {
            Application.OpenURL("https://draderio.com/schedule");
        });

        // Refresh starts a new remote fetch and rebuilds the list.
        FindGOByName(ServerListPage, "RefreshBtn").GetComponent<Button>().onClick.AddListener(() => {
            RefreshServerList();
        });

        FindGOByName(RecentServersPage, "ClearBtn").GetComponent<Button>().onClick.AddListener(() => {
            ServerHistory.ClearHistory();
            RefreshHistoryList();
        });

        FindGOByName(RecentServersPage, "RefreshBtn").GetComponent<Button>().onClick.AddListener(() => {
            RefreshHistoryList();
        });

        serverListParent = FindGOByName(ServerListPage, "Content");
        // The same row prefab is used for both the server list and the recent-servers list.
        serverListItemPrefab = assetBundle.LoadAsset<GameObject>("ServerEntry");
        noServerText = FindGOByName(ServerListPage, "NoServersText");

        recentServersListParent = FindGOByName(RecentServersPage, "Content");
        noHistoryText = FindGOByName(RecentServersPage, "NoServersText");

        // Both search bars filter on each keystroke by comparing the typed text against row names.
        serversSearchbar = FindGOByName(ServerListPage, "Searchbar").GetComponent<InputField>();
        serversSearchbar.onValueChanged.AddListener((string text) => {
            UpdateServerSearch();
        });
        InputField historySearchbar = FindGOByName(RecentServersPage, "Searchbar").GetComponent<InputField>();
        historySearchbar.onValueChanged.AddListener((string text) => {
            UpdateHistorySearch();
        });

        // Binding
        InputField ipField = FindGOByName(DirectConnectPage, "IPField").GetComponent<InputField>();

        // The last direct-connect address is restored from PlayerPrefs; both submit and Connect
        // save it before joining.
        if (PlayerPrefs.HasKey("SDS_DalviraServerIP")) {
            ipField.text = PlayerPrefs.GetString("SDS_DalviraServerIP");
        }

        // Pressing Enter in the field joins just as the Connect button does.
        ipField.onSubmit.AddListener((string text) => {
            PlayerPrefs.SetString("SDS_DalviraServerIP", ipField.text);
            JoinServer(ipField.text);
        });

        Button connectButton = FindGOByName(DirectConnectPage, "Connect").GetComponent<Button>();
        connectButton.onClick.AddListener(() => {
            PlayerPrefs.SetString("SDS_DalviraServerIP", ipField.text);
            JoinServer(ipField.text);
        });

        // The server list is fetched at startup so the recent-servers list can reuse its data.
        RefreshServerList();

        // Chat is created last, after the bundle has loaded.
        CreateChat();
    }

    /// <summary>
    /// Shows or hides the logo and rent elements under BGNoClick together.
    /// </summary>
    public void ToggleDalviraAd(bool isOn) {
        List<GameObject> objects = new List<GameObject> {
            menu.transform.Find("BGNoClick").Find("Logo").gameObject,
            menu.transform.Find("BGNoClick").Find("Rent").gameObject
        };

        // The null check only skips entries that are null; a missing child already throws in the
        // Find calls above.
        foreach (GameObject obj in objects) {
            if (obj != null)
                obj.SetActive(isOn);
        }
    }

    /// <summary>
    /// Reads a manifest resource from this assembly and returns its bytes.
    /// </summary>
    public static byte[] GetEmbeddedFile(string filename)
    {
        // Resource names are the root namespace plus the file name, for example
        // "ScheduleDedicatedServerClientMod.VersionChangelog".
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("ScheduleDedicatedServerClientMod." + filename))
        {
            byte[] data = new byte[resource.Length];
            resource.Read(data, 0, data.Length);
            return data;
        }
    }

    /// <summary>
    /// Fades out every page except the target and fades the target in, so only one of the four
    /// pages is ever left visible.
    /// </summary>
    public void SetPageEnabled(GameObject page)
    {
        // Switching pages ends any keybind capture on the settings page.
        kb.CancelRegistering();
        
        if (page != DirectConnectPage)
            HideUI(DirectConnectPage.GetComponent<CanvasGroup>());
        if (page != ServerListPage)
            HideUI(ServerListPage.GetComponent<CanvasGroup>());
        if (page != RecentServersPage)
            HideUI(RecentServersPage.GetComponent<CanvasGroup>());
        if (page != SettingsPage)
            HideUI(SettingsPage.GetComponent<CanvasGroup>());

        // Showing the target last cancels any fade-out started on it earlier, through the
        // per-canvas animation table.
        ShowUI(page.GetComponent<CanvasGroup>());
    }

    /// <summary>
    /// Adds the chat UI from the bundle under this component and attaches HChat to drive it.
    /// </summary>
    public void CreateChat()
    {
        // load prefab from bundle
        GameObject prefab = assetBundle.LoadAsset<GameObject>("DalviraChat");

        GameObject textchat = Instantiate(prefab, transform);
        // The chat starts fully hidden and non-interactive; HChat decides when to show it.
        HideUI(textchat.GetComponent<CanvasGroup>(), true);

        textchat.name = "DalviraChat";
        // The component is added after the object is named, so HChat starts on an object already
        // called "DalviraChat".
        textchat.AddComponent<HChat>();
    }

    /// <summary>
    /// Filters recent-server rows by whether the row's GameObject name contains the search text. An
    /// empty search shows every row.
    /// </summary>
    public void UpdateHistorySearch()
    {
        string searchText = FindGOByName(RecentServersPage, "Searchbar").GetComponent<InputField>().text;
        int results = 0;
        
        foreach (Transform serverListItem in recentServersListParent.transform)
        {
            // Matching ignores case; row names are the ip:port or the server name with tags
            // removed.
            if (serverListItem.name.ToLower().Contains(searchText.ToLower()))
            {
                serverListItem.gameObject.SetActive(true);
                results++;
            }
            else
            {
                serverListItem.gameObject.SetActive(false);
            }
        }

        // If no result is found show a text that says there is no result found
        if (results == 0)
            SetNoHistoryText("No recent servers found.");
        else
            SetNoHistoryText();
    }

    /// <summary>
    /// Filters the server list the same way. Rows are named with rich-text tags removed, so tags in
    /// a name never match a search.
    /// </summary>
    public void UpdateServerSearch()
    {
        string searchText = FindGOByName(ServerListPage, "Searchbar").GetComponent<InputField>().text;
        int results = 0;
        
        foreach (Transform serverListItem in serverListParent.transform)
        {
            // For example, searching "rp" shows a row named "My RP Server" because both sides are
            // lowercased first.
            if (serverListItem.name.ToLower().Contains(searchText.ToLower()))
            {
                serverListItem.gameObject.SetActive(true);
                results++;
            }
            else
            {
                serverListItem.gameObject.SetActive(false);
            }
        }

        // If no result is found show a text that says there is no result found
        if (results == 0)
            SetNoServerText("No servers found.");
        else
            SetNoServerText();
    }

    public void HistoryAddRecentServer(string ip_port)
    {
        DateTime now = DateTime.Now;
    }

    /// <summary>
    /// Disables the button of the selected tab and enables all others, so the current tab cannot be
    /// clicked again.
    /// </summary>
    public void UpdateSelectedTab(GameObject selectedTab)
    {
        foreach (Transform child in FindGOByName(menu, "Tabs").transform)
        {
            // The external-site tab is skipped because it never has a page of its own.
            if (child.name == "OnlineServerlist")
                continue;
            if (child.gameObject == selectedTab)
                child.GetComponent<Button>().interactable = false;
            else
                child.GetComponent<Button>().interactable = true;
        }
    }

    /// <summary>
    /// The rows added by the last refresh; each refresh sets its count back to 0 first.
    /// </summary>
    int historyCount = 0;
    /// <summary>
    /// Same rule as historyCount, for the server list.
    /// </summary>
    int serversCount = 0;

    /// <summary>
    /// A null text hides the status label; any other text shows it with that message.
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

    /// <summary>
    /// Rebuilds the recent-servers list, newest first. Rows for servers known from the last
    /// server-list refresh are filled at once; any other row is filled later by its own remote
    /// lookup.
    /// </summary>
    public void RefreshHistoryList() {
        SetNoHistoryText("Retrieving history...");
        // Reset before rebuilding so the empty-list message reflects only this pass.
        historyCount = 0;

        // destroy all previous children
        foreach (Transform child in recentServersListParent.transform)
        {
            // Destroy is deferred by Unity to the end of the frame, so the old rows vanish after
            // this method returns.
            GameObject.Destroy(child.gameObject);
        }

        // sort the history reversed
        List<ServerHistoryEntry> sortedHistory = ServerHistory.GetHistory()
            .OrderByDescending(x => x.lastPlayed)
            .ToList();
        
        // Stays true after ToList.
        if (sortedHistory != null) {
            foreach (ServerHistoryEntry server in sortedHistory)
            {
                // Matched by the string "ip:port", so a history entry must use the same format
                // that the server list builds.
                ServerData serverData = lastRefresh.Find(x => x.ip + ":" + x.port == server.ip_port);
                GameObject serverListItem = Instantiate(serverListItemPrefab, recentServersListParent.transform);
                // Named by ip:port at first; a later successful lookup renames the row to the
                // server name.
                serverListItem.name = server.ip_port;

                serverListItem.transform.Find("ServerName").GetComponent<Text>().text = serverData == null? server.ip_port : serverData.servername;
                serverListItem.transform.Find("Players").GetComponent<Text>().text = serverData == null? "N/A" : $"{serverData.players}/{serverData.maxplayers}";
                serverListItem.transform.Find("Days").GetComponent<Text>().text = serverData == null? "N/A" : serverData.days.ToString();
                serverListItem.transform.Find("IngameTime").GetComponent<Text>().text = serverData == null? "N/A" : serverData.FormattedTime;
                // A whitelisted server shows a red "Yes"; an unknown server shows "N/A" in every
                // detail column.
                serverListItem.transform.Find("Whitelisted").GetComponent<Text>().text = serverData == null? "N/A" : serverData.whitelisted? "<color=#ba3636>Yes</color>" : "No";
                // The partner label is hidden when there is no partner text, including when the
                // server is unknown.
                if (serverData == null || serverData.partnertext == null || String.IsNullOrWhiteSpace(serverData.partnertext))
                    serverListItem.transform.Find("PartnerText").gameObject.SetActive(false);
                else
                    serverListItem.transform.Find("PartnerText").GetComponent<Text>().text = serverData.partnertext ?? "";

                if (serverData == null) {
                    // The lookup runs as an async lambda started right away and not awaited, so
                    // rows appear at once and fill in as each reply arrives.
                    Action callback = async () => {
                        ServerInfoGetter sig = new ServerInfoGetter("https://scheduleoneservers.com", server.ip_port);
                        // This reassigns the captured serverData, but the Connect button's
                        // servername below has already been read, so that button keeps using
                        // ip:port as the display name.
                        serverData = await sig.GetServer();
                        
                        if (serverData != null) {
                            // Renaming with tags removed lets the search bar match the real server
                            // name.
                            serverListItem.name = StripRichText(serverData.servername);
                            serverListItem.transform.Find("ServerName").GetComponent<Text>().text = serverData.servername;
                            serverListItem.transform.Find("Players").GetComponent<Text>().text = $"{serverData.players}/{serverData.maxplayers}";
                            serverListItem.transform.Find("Days").GetComponent<Text>().text = serverData.days.ToString();
                            serverListItem.transform.Find("IngameTime").GetComponent<Text>().text = serverData.FormattedTime;
                            serverListItem.transform.Find("Whitelisted").GetComponent<Text>().text = serverData.whitelisted? "<color=#ba3636>Yes</color>" : "No";
                            if (serverData == null || serverData.partnertext == null || String.IsNullOrWhiteSpace(serverData.partnertext))
                                serverListItem.transform.Find("PartnerText").gameObject.SetActive(false);
                            else {
                                serverListItem.transform.Find("PartnerText").gameObject.SetActive(true);
                                serverListItem.transform.Find("PartnerText").GetComponent<Text>().text = serverData.partnertext ?? "";
                            }
                        } else {
                            // A failed lookup keeps ip:port as the name and adds a red "(Offline)"
                            // marker.
                            serverListItem.transform.Find("ServerName").GetComponent<Text>().text += " <color=#a83232>(Offline)</color>";
                        }
                    }; callback.Invoke();
                }

                // Copied into locals so that each button's listener keeps its own row's values.
                string ip = server.ip_port;
                string servername = serverData == null? server.ip_port : serverData.servername;
                serverListItem.transform.Find("Connect").GetComponent<Button>().onClick.AddListener(() => {
                    JoinServer(ip, servername);
                });

                // Counts rows created, not rows shown after filtering.
                historyCount++;
            }
        }

        // Replaces the "Retrieving history..." message: either no entries or a hidden label.
        if (historyCount == 0)
            SetNoHistoryText("No recent servers found.");
        else
            SetNoHistoryText();

        // Reapplies the current search text to the fresh rows.
        UpdateHistorySearch();
    }

    /// <summary>
    /// Fetches the server listing, normalises whitelist names, orders the results, caches them in
    /// lastRefresh and builds one row each.
    /// </summary>
    public async void RefreshServerList()
    {
        SetNoServerText("Retrieving servers...");
        serversCount = 0;

        // destroy all previous children
        foreach (Transform child in serverListParent.transform)
        {
            GameObject.Destroy(child.gameObject);
        }

        ServerFetcher client = new ServerFetcher("https://scheduleoneservers.com");
        // Rows are cleared before the await, so the list stays empty, showing "Retrieving
        // servers...", until the reply arrives.
        var servers = await client.GetServers();

        // A null result builds no rows and leaves lastRefresh unchanged, so the list ends on "No
        // servers found."
        if (servers != null)
        {

            foreach (var server in servers)
            {
                // A trailing " | Whitelist" is turned into the whitelisted flag and removed from
                // the displayed name.
                if (server.servername.EndsWith(" | Whitelist"))
                {
                    server.whitelisted = true;
                    server.servername = server.servername.Replace(" | Whitelist", "");
                }
            }

            // Empty servers whose names start with the hosting prefix go last; within each group,
            // servers with more players come first.
            servers.Sort((a, b) =>
            {
                // Check if the server name starts with the hosting prefix and has 0 players
                var aEmpty = a.servername.StartsWith("A DradeRio") && a.players == 0;
                var bEmpty = b.servername.StartsWith("A DradeRio") && b.players == 0;

                // Compare based on whether they are "empty" or not to push them to the bottom
                if (aEmpty != bEmpty)
                {
                    return aEmpty ? 1 : -1; // Empty servers are lower
                }

                // Normal comparison based on player count if both are empty or not
                return b.players.CompareTo(a.players);
            });
            // OrderByDescending is stable, so partner servers move to the top and keep the order
            // above. For example, A(5 players), B(prefix, 0 players), C(2 players, partner) sort
            // to A,C,B and then C,A,B.
            servers = servers.OrderByDescending(x => x.partnertext != null).ToList();

            // Cached for RefreshHistoryList, which looks up recent servers in this list by
            // ip:port.
            lastRefresh = servers;

            // The placeholder counts every server fetched, not only those shown by the filter.
            serversSearchbar.placeholder.GetComponent<Text>().text = "Search one of the " + lastRefresh.Count.ToString() + " servers...";

            foreach (var server in servers)
            {
                GameObject serverListItem = Instantiate(serverListItemPrefab, serverListParent.transform);
                // Rows are named with tags removed so that search matches the visible name.
                serverListItem.name = StripRichText(server.servername);

                serverListItem.transform.Find("ServerName").GetComponent<Text>().text = server.servername;
                serverListItem.transform.Find("Players").GetComponent<Text>().text = $"{server.players}/{server.maxplayers}";
                serverListItem.transform.Find("Days").GetComponent<Text>().text = server.days.ToString();
                serverListItem.transform.Find("IngameTime").GetComponent<Text>().text = server.FormattedTime;
                serverListItem.transform.Find("Whitelisted").GetComponent<Text>().text = server.whitelisted? "<color=#ba3636>Yes</color>" : "No";
                if (server.partnertext == null || String.IsNullOrWhiteSpace(server.partnertext))
                    serverListItem.transform.Find("PartnerText").gameObject.SetActive(false);
                else
                    serverListItem.transform.Find("PartnerText").GetComponent<Text>().text = server.partnertext ?? "";
                // Copied to locals so each row's listener uses its own server.
                string ip = server.ip;
                string port = server.port;
                string servername = server.servername;
                serverListItem.transform.Find("Connect").GetComponent<Button>().onClick.AddListener(() => {
                    // The IPv6 loopback is rewritten to localhost so it passes JoinServer's
                    // address check and splits on a single colon.
                    if (ip == "::1") ip = "localhost";
                    JoinServer(ip+":"+port, servername);
                });

                serversCount++;
            }
        }

        // Zero rows, including a failed fetch, shows the empty message; otherwise the label is
        // hidden.
        if (serversCount == 0)
            SetNoServerText("No servers found.");
        else
            SetNoServerText();

        UpdateServerSearch();
    }

    /// <summary>
    /// Removes every &lt;...&gt; tag; for example, "&lt;color=red&gt;My&lt;/color&gt; Server"
    /// becomes "My Server". Null or empty input comes back unchanged.
    /// </summary>
    public static string StripRichText(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        string pattern = @"<[^>]*>";
        return System.Text.RegularExpressions.Regex.Replace(input, pattern, string.Empty);
    }

    /// <summary>
    /// Rejoins from gameplay. It hides the menu, disconnects fully back to the main menu, waits for
    /// the teardown to finish, reopens the menu and then joins.
    /// </summary>
    public async void StartLateConnect(string ip, string name = null) {
        ToggleMenu(0);
        ForceDisconnect();

        // Both conditions are required: the teardown coroutine must be done and Tugboat must
        // report Stopped.
        while (!fullyDisconnected || currentState != LocalConnectionState.Stopped)
            await Task.Delay(1);
        // These delays give the menu scene time to settle and the reopened menu time to fade in
        // before the join.
        await Task.Delay(500);
        
        ToggleMenu(1);
        await Task.Delay(2000);
        JoinServer(ip, name);
    }

    /// <summary>
    /// Parses "host" or "host:port", switches the client transport to Tugboat and starts the
    /// connection, then records the address in history. From outside the menu scene it hands off to
    /// StartLateConnect.
    /// </summary>
    public async void JoinServer(string ip, string name = null)
    {
        string displayname = name??ip;
        // In gameplay, the current session has to be left before a server can be joined.
        if (SceneManager.GetActiveScene().name != "Menu") {
            // Set first so that the coming disconnect does not show a failure message, and so any
            // load still waiting aborts.
            Instance.cancelled = true;
            ShowConnectInfo("Connecting to " + displayname + "...");
            await Task.Delay(500);
            StartLateConnect(ip, name);
            return;
        }

        // Ignores clicks while a join is already under way.
        if (this.connecting) return;

        // Addresses with no dot are rejected unless they are "localhost"; an empty or blank input
        // does nothing.
        if (String.IsNullOrWhiteSpace(ip) || (!ip.Contains(".") && !(ip.ToLower() == "localhost"))) return;

        if (ip.Contains(":"))
        {
            string[] parts = ip.Split(':');
            // The split is applied only when there is exactly one colon.
            if (parts.Length == 2)
            {
                if (int.TryParse(parts[1], out int port))
                    ServerManager.UDPPort = port;
                ServerManager.requestedIp = parts[0];
            }
        }
        else
        {
            // An address with no port falls back to 38465.
            ServerManager.UDPPort = 38465;
            ServerManager.requestedIp = ip;
        }

        // Reset for the new attempt; the auth ticket is sent again once the load reaches the game
        // scene.
        this.connecting = true;
        authTicketSent = false;
        cancelled = false;

        // ServerManager reads the requested IP and port set above when Tugboat connects.
        ServerManager.ForceTugboatConnect = true;
        Multipass mp = InstanceFinder.TransportManager.Transport as Multipass;
        mp.SetClientTransport<Tugboat>();

        ShowConnectInfo("Connecting to " + displayname + "...");

        // Any current client connection is stopped first, and the 500 ms pause gives it time
        // before the new one starts.
        InstanceFinder.ClientManager.StopConnection();
        await Task.Delay(500);
        InstanceFinder.ClientManager.StartConnection();

        // History records the text exactly as typed, so the same server entered in two forms gets
        // two entries.
        ServerHistory.AddToHistory(ip);
        RefreshHistoryList();
    }

    /// <summary>
    /// Shows the connect overlay and puts the message into its first Text child.
    /// </summary>
    public void ShowConnectInfo(string message)
    {
        ShowUI(connectUI.GetComponent<CanvasGroup>());

        // The overlay's first Text in hierarchy order is taken to be the message label.
        Text text = connectUI.GetComponentInChildren<Text>();
        text.text = message;
    }

    /// <summary>
    /// Depth-first search of every descendant, returning the first whose name matches exactly, or
    /// null if none does.
    /// </summary>
    public static GameObject FindGOByName(GameObject parent, string name)
    {
        foreach (Transform child in parent.transform)
        {
            // A child is checked before its own descendants, which come before its later siblings,
            // so a name that appears twice resolves to the one found first on that path.
            if (child.name == name) return child.gameObject;
            GameObject result = FindGOByName(child.gameObject, name);
            if (result != null) return result;
        }
        return null;
    }

    /// <summary>
    /// Cleared by JoinServer and set when a send does not throw; it ends SendAuthTicket's retry
    /// loop.
    /// </summary>
    private bool authTicketSent = false;

    /// <summary>
    /// Send the steam AuthTicket
    /// </summary>
    public async void SendAuthTicket()
    {
        // retry every second until sending succeeds
        while (!authTicketSent) {
            // Any exception counts as "not ready yet", and the next try comes a second later.
            try {
                ServerManager.SendAuthTicket();
                // Set only after the send returns without throwing.
                authTicketSent = true;
            } catch {}

            // The one-second delay also runs once after a success before the loop ends.
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Starts empty, so until the first successful refresh every recent server is looked up on its
    /// own.
    /// </summary>
    public List<ServerData> lastRefresh = new List<ServerData>();

    /// <summary>
    /// Shared cancel flag. The Close button, JoinServer and Stopped states set it, and each wait
    /// loop in FinishServerConnection clears it when it aborts.
    /// </summary>
    public bool cancelled = false;
    /// <summary>
    /// Replays the game's load steps for a client join. It opens the loading screen and fires
    /// LoadManager's events in order while stepping LoadStatus from Initializing through None, and
    /// it aborts cleanly if cancelled is set at any wait.
    /// </summary>
    public async void FinishServerConnection()
    {
        LoadManager lm = Singleton<LoadManager>.Instance;
        // Clears the active save and marks loading, so the game treats this as a fresh load with
        // no local save.
        lm.ActiveSaveInfo = null;
        lm.IsLoading = true;
        lm.TimeSinceGameLoaded = 0f;
        lm.LoadedGameFolderPath = string.Empty;
        lm.LoadStatus = LoadManager.ELoadStatus.Initializing;
        // The loading screen stays open until the load ends or is cancelled.
        Singleton<LoadingScreen>.Instance.Open(false);

        // Subscribers get the same pre-scene-change event as in a normal game load, before CleanUp
        // runs.
        if (lm.onPreSceneChange != null)
        {
            lm.onPreSceneChange();
        }
        // CleanUp runs before the wait for the scene; this method itself does not load "Main".
        lm.CleanUp();
        // Polls about every millisecond until the active scene is named "Main".
        while (SceneManager.GetActiveScene().name != "Main")
        {
            await Task.Delay(1);
            // On cancel, the flag is cleared for the next attempt, LoadStatus is reset and the
            // loading screen closes.
            if (cancelled) {
                cancelled = false;
                lm.LoadStatus = LoadManager.ELoadStatus.None;
                Singleton<LoadingScreen>.Instance.Close();
                return;
            }
        
        }
        Debug.Log("Scene loaded: " + SceneManager.GetActiveScene().name);
        // onPreLoad fires only once the game scene is active.
        if (lm.onPreLoad != null)
        {
            lm.onPreLoad();
        }
        // Not awaited; the ticket retries in the background while the player spawns.
        SendAuthTicket();
        // LoadStatus moves on at each stage, so the loading screen can show progress.
        lm.LoadStatus = LoadManager.ELoadStatus.SpawningPlayer;
        // Waits for the network to spawn the local player, with the same cancel handling.
        while (Player.Local == null)
        {
            await Task.Delay(1);
            if (cancelled) {
                cancelled = false;
                lm.LoadStatus = LoadManager.ELoadStatus.None;
                Singleton<LoadingScreen>.Instance.Close();
                return;
            }
        }
        Debug.Log("Local player spawned");
        lm.LoadStatus = LoadManager.ELoadStatus.Loading;
        // Waits until the server's reply to the player-data request has arrived.
        while (!Player.Local.playerDataRetrieveReturned)
        {
            await Task.Delay(1);
            if (cancelled) {
                cancelled = false;
                lm.LoadStatus = LoadManager.ELoadStatus.None;
                Singleton<LoadingScreen>.Instance.Close();
                return;
            }
        }
        Debug.Log("Player data retrieved");
        lm.LoadStatus = LoadManager.ELoadStatus.Finalizing;
        // A fixed two-second finalizing pause runs before onLoadComplete.
        await Task.Delay(2000);
        if (lm.onLoadComplete != null)
        {
            lm.onLoadComplete();
        }
        // The same end state as a normal load: no load status, screen closed, game marked loaded.
        lm.LoadStatus = LoadManager.ELoadStatus.None;
        Debug.Log("Game loaded as client");
        Singleton<LoadingScreen>.Instance.Close();
        lm.IsLoading = false;
        // IsGameLoaded is set last, only after every earlier step has finished.
        lm.IsGameLoaded = true;
    }

    // Dictionary to hold active animations with the canvas as the key
    private static Dictionary<CanvasGroup, System.Threading.CancellationTokenSource> _activeAnimations = new Dictionary<CanvasGroup, System.Threading.CancellationTokenSource>();

    // Function to hide UI with cancellation logic
    public static async Task HideUI(CanvasGroup canvas, bool instant = false, float speed = 0.1f)
    {
        // Cancel existing animation if there is one
        CancelExistingAnimation(canvas);

        // Create a new cancellation token source
        var cts = new System.Threading.CancellationTokenSource();
        // The newest animation for a canvas owns its entry; an older one that finishes later must
        // not remove it.
        _activeAnimations[canvas] = cts;

        try
        {
            // An instant hide skips the fade but still turns off input below.
            if (instant)
            {
                canvas.alpha = 0f;
            }
            else
            {
                // Steps alpha down by speed about every millisecond; with speed 0.1, going from 1
                // to 0 takes about ten steps.
                while (canvas.alpha > 0f && !cts.IsCancellationRequested)
                {
                    canvas.alpha -= speed;
                    await Task.Delay(1, cts.Token);
                }
            }
            // After fade-out completes, set interactable and blocksRaycasts to false
            if (!cts.IsCancellationRequested)
            {
                // Snaps alpha to exactly 0 and then blocks input, but only if no newer animation
                // took over this canvas.
                canvas.alpha = 0f;
                canvas.interactable = false;
                canvas.blocksRaycasts = false;
            }
        }
        catch (TaskCanceledException)
        {
            // If the task is cancelled, ensure the remaining logic is not executed
        }
        finally
        {
            // Clean up after animation
            if (_activeAnimations.TryGetValue(canvas, out var currentCts) && currentCts == cts)
            {
                // Removes the entry only if it is still this call's own source, so a newer
                // animation stays tracked.
                _activeAnimations.Remove(canvas);
            }
        }
    }

    // Function to show UI with cancellation logic
    public static async Task ShowUI(CanvasGroup canvas, bool instant = false, float speed = 0.1f)
    {
        // Cancel existing animation if there is one
        CancelExistingAnimation(canvas);

        // Create a new cancellation token source
        var cts = new System.Threading.CancellationTokenSource();
        // Same ownership rule as in HideUI.
        _activeAnimations[canvas] = cts;

        // Set interactable and blocksRaycasts to true immediately
        canvas.interactable = true;
        // Input is enabled before the fade starts, so the panel can be clicked while it is still
        // fading in.
        canvas.blocksRaycasts = true;

        try
        {
            if (instant)
            {
                canvas.alpha = 1f;
            }
            else
            {
                // Steps alpha up by speed; a canvas already at 1 skips the loop.
                while (canvas.alpha < 1f && !cts.IsCancellationRequested)
                {
                    canvas.alpha += speed;
                    await Task.Delay(1, cts.Token);
                }

                if (!cts.IsCancellationRequested) {
                    // Snaps alpha to exactly 1 when the fade was not cancelled.
                    canvas.alpha = 1f;
                }
            }
        }
        catch (TaskCanceledException)
        {
            // Task cancelled, do nothing further
        }
        finally
        {
            // Clean up after animation
            if (_activeAnimations.TryGetValue(canvas, out var currentCts) && currentCts == cts)
            {
                // Cleanup that leaves any newer animation's entry in place.
                _activeAnimations.Remove(canvas);
            }
        }
    }

    // Helper function to cancel an existing animation
    private static void CancelExistingAnimation(CanvasGroup canvas)
    {
        // Cancelling makes the older fade's Task.Delay throw TaskCanceledException, which its
        // catch ignores, so it stops without touching the canvas again.
        if (_activeAnimations.TryGetValue(canvas, out var existingCts))
        {
            existingCts.Cancel();
            existingCts.Dispose();
            // The entry is removed here; the new animation adds its own right after.
            _activeAnimations.Remove(canvas);
        }
    }
}
