// Stand-in of the game itself: its boot, its own scenes and objects (Menu, Main), and the call of the
// mod's entry point as the loader makes it.
using System;
using System.IO;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Transporting;
using FishNet.Transporting.Multipass;
using FishNet;
using FishNet.Transporting.Tugboat;
using ScheduleOne.Audio;
using ScheduleOne.GameTime;
using ScheduleOne.PlayerScripts;
using ScheduleOne.UI.Settings;
using ScheduleOne.Vehicles;
using ScheduleOne.Networking;
using ScheduleOne.Persistence;
using ScheduleOne.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game
{
    public static class GameBoot
    {
        public static bool Booted { get; private set; }

        /// <summary>
        /// Does what the loader and the game do at start: the mod's entry point is called first; the
        /// game's boot objects follow, the transports initialize once the mod's patches are in, and
        /// the Menu scene loads. The working directory is the game folder.
        /// </summary>
        public static void Start(bool hModding = false)
        {
            EngineLoop.Install();
            Directory.CreateDirectory(Path.GetDirectoryName(Doorstop.Entrypoint.HLogger.path));
            PlayerPrefs.Reload();
            SceneManager.SceneBuilders["Menu"] = BuildMenu;
            SceneManager.SceneBuilders["Main"] = BuildMain;

            if (hModding) Doorstop.Entrypoint.StartHModding();
            else Doorstop.Entrypoint.Start();
            if (Booted) return;
            Booted = true;

            var boot = new GameObject("GameManagers");
            UnityEngine.Object.DontDestroyOnLoad(boot);
            boot.AddComponent<SteamManager>();
            boot.AddComponent<LoadManager>();
            boot.AddComponent<LoadingScreen>();
            boot.AddComponent<Lobby>();
            boot.AddComponent<PauseMenu>();
            boot.AddComponent<ScheduleOne.Console>();
            boot.AddComponent<MusicManager>();

            var networkManagerObject = new GameObject("NetworkManager");
            UnityEngine.Object.DontDestroyOnLoad(networkManagerObject);
            NetworkManager networkManager = networkManagerObject.AddComponent<NetworkManager>();
            networkManagerObject.AddComponent<ClientManager>();
            networkManagerObject.AddComponent<ServerManager>();
            var multipass = networkManagerObject.AddComponent<Multipass>();
            networkManagerObject.AddComponent<TransportManager>().Transport = multipass;
            var steam = networkManagerObject.AddComponent<FishySteamworks.FishySteamworks>();
            var transports = (System.Collections.Generic.List<FishNet.Transporting.Transport>)typeof(Multipass)
                .GetField("_transports", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(multipass);
            transports.Add(steam);

            // The mod's start resumes on the main thread once the MusicManager exists, before the
            // next frame: its patches are in when the transports initialize.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < end && !File.ReadAllText(Doorstop.Entrypoint.HLogger.path).Contains("Dalvira Client Mod started."))
            {
                EngineLoop.Pump();
                System.Threading.Thread.Sleep(1);
            }
            multipass.Initialize(networkManager, 0);
            GameNetwork.Install(networkManager);
            SceneManager.LoadScene("Menu");
        }

        static GameObject UI(string name, Transform parent, params Type[] components)
        {
            var types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            var go = new GameObject(name, types);
            if (parent) go.transform.SetParent(parent, false);
            return go;
        }

        static Button MenuButton(string name, Transform panel)
        {
            GameObject button = UI(name, panel, typeof(Button));
            UI("Text", button.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = name;
            return button.GetComponent<Button>();
        }

        /// <summary>The main menu: the Home bank of buttons, and the Continue and New Game pages they open.</summary>
        static void BuildMenu()
        {
            GameObject mainMenu = UI("MainMenu", null, typeof(Canvas));
            GameObject home = UI("Home", mainMenu.transform);
            GameObject bank = UI("Bank", home.transform);
            GameObject panel = UI("Panel", bank.transform, typeof(VerticalLayoutGroup));
            foreach (string page in new[] { "Continue", "NewGame" })
            {
                GameObject pageObject = UI(page, mainMenu.transform);
                pageObject.SetActive(false);
                MenuButton("Back", pageObject.transform).onClick.AddListener(() => { pageObject.SetActive(false); home.SetActive(true); });
                MenuButton(page, panel.transform).onClick.AddListener(() => { home.SetActive(false); pageObject.SetActive(true); });
                MenuButton("Start", pageObject.transform).onClick.AddListener(() => Host(HostPort));
            }
            MenuButton("Quit", panel.transform).onClick.AddListener(() => Application.Quit());
        }

        /// <summary>The port a hosting game takes remote players on.</summary>
        public static ushort HostPort = 38465;

        /// <summary>
        /// Hosts a game as the game's Continue does: the server starts on every transport (the
        /// host's own client over FishySteamworks, remote players over Tugboat), the Main scene loads,
        /// and the game counts as loaded once the local player has its data.
        /// </summary>
        public static void Host(ushort port)
        {
            NetworkManager networkManager = InstanceFinder.NetworkManager;
            var multipass = (Multipass)networkManager.TransportManager.Transport;
            multipass.GetTransport<Tugboat>().SetPort(port);
            LoadManager lm = LoadManager.Instance;
            lm.IsLoading = true;
            LoadingScreen.Instance.Open();
            networkManager.ServerManager.StartConnection();
            Application.Print("[Game] Hosting, remote players join on port " + multipass.GetTransport<Tugboat>().Port);
            multipass.SetClientTransport<FishySteamworks.FishySteamworks>();
            networkManager.ClientManager.StartConnection();
            lm.StartCoroutine(FinishHostLoad(lm));
        }

        static System.Collections.IEnumerator FinishHostLoad(LoadManager lm)
        {
            yield return new WaitUntil(() => Player.Local != null && Player.Local.playerDataRetrieveReturned);
            lm.onLoadComplete.Invoke();
            lm.IsLoading = false;
            lm.IsGameLoaded = true;
            LoadingScreen.Instance.Close();
            Application.Print("[Game] Game loaded as host");
        }

        /// <summary>The game world, as much of it as the mod touches.</summary>
        static void BuildMain()
        {
            var world = new GameObject("World");
            world.AddComponent<DailySummary>();
            world.AddComponent<FishNet.Object.NetworkObject>();
            world.AddComponent<TimeManager>();
            new GameObject("Main Camera", typeof(Camera)).transform.position = new Vector3(0, 1.7f, -3);
            new GameObject("Vehicle").AddComponent<LandVehicle>();

            GameObject ui = UI("UI", null, typeof(Canvas));
            GameObject console = UI("Console", ui.transform, typeof(Canvas));
            GameObject container = UI("Container", console.transform);
            GameObject input = UI("ConsoleInput", container.transform, typeof(InputField));
            container.SetActive(false);
            console.GetComponent<Canvas>().enabled = false;
            console.SetActive(false);
            ConsoleUI consoleUI = console.AddComponent<ConsoleUI>();
            consoleUI.canvas = console.GetComponent<Canvas>();
            consoleUI.Container = container.GetComponent<RectTransform>();
            consoleUI.InputField = input.GetComponent<InputField>();
            console.SetActive(true);

            GameObject settings = UI("GameSettingsWindow", ui.transform);
            GameObject blocker = UI("Blocker", settings.transform);
            UI("Text", blocker.transform, typeof(Text)).GetComponent<Text>().text = "Only the host can change these settings.";
            settings.AddComponent<GameSettingsWindow>().Blocker = blocker;
        }
    }
}
