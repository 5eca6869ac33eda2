/*
 * Hooks the game client so it can connect to a dedicated server and act on its messages. Init
 * creates a menu object that survives scene changes and installs Harmony patches on the console,
 * pause menu, vehicle input, daily summary, settings window, player join and leave, and chemist
 * UI. An attribute-based patch sends ClientManager.StartConnection through a Tugboat connection
 * when ForceTugboatConnect is set. Server messages reach OnHMessage, which sends the Steam ticket,
 * toggles console access or teleports the local player. The patches share state only through
 * static fields: the two ServerManager flags and the close timestamps of chat, menu and console.
 */
using Doorstop;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using ScheduleOne.UI;
using ScheduleOne.Vehicles;
using ScheduleOne.UI.Settings;
using System.Linq;
using FishNet.Transporting.Tugboat;
using FishNet;
using FishNet.Managing.Client;
using ScheduleOne.Management;
using ScheduleOne.EntityFramework;
using Steamworks;
using FishNet.Transporting.Multipass;
using FishNet.Transporting;
using System;
using ScheduleOne.PlayerScripts;
using System.Collections.Generic;
using ScheduleOne.DevUtilities;
using ScheduleOne.UI.Management;
using System.Collections;
using System.Runtime.ExceptionServices;

namespace ScheduleDedicatedServerClientMod
{
    /// <summary>
    /// ForceTugboatConnect selects the dedicated-server path for connecting and for console
    /// handling. IS_CONSOLE_ALLOWED is set only by the server's "console_access"
    /// message.
    /// </summary>
    public class ServerManager
    {
        public static bool IS_CONSOLE_ALLOWED = false;
        public static bool ForceTugboatConnect = false;
        /// <summary>
        /// Cast to ushort when connecting, so only values from 0 to 65535 keep their meaning.
        /// </summary>
        public static int UDPPort = 38465;
        /// <summary>
        /// Used as both the bind address and the client address of the client transport.
        /// </summary>
        public static string requestedIp = "localhost";
        public static ConsoleUI console;

        /// <summary>
        /// Written into the SteamAppId and SteamGameId environment variables when they are unset.
        /// </summary>
        public const string SteamAppId = "3164500";

        /// <summary>
        /// Each Patch call looks up a game method by name with AccessTools and attaches a static
        /// method of this mod as prefix or postfix. A prefix that returns false skips the game
        /// method; one that returns true, or returns void, lets it run.
        /// </summary>
        public static async void Init()
        {
            Doorstop.Entrypoint.HLogger.Log("Dalvira Client Mod started.");
            
            // create a game object
            var go = new GameObject("DalviraServerMenu");
            // add the script to it
            go.AddComponent<DalviraServerMenu>();
            // don't destroy the game object on scene change
            UnityEngine.Object.DontDestroyOnLoad(go);

            var harmonyInstance = new Harmony("bradara.sdsclientmod.latefixes");

            var dailySummaryOpenMethod = AccessTools.Method(typeof(DailySummary), "Open");
            var sleepFixPatch = AccessTools.Method(typeof(ServerSleepFixPatch), "PrefixMethod");
            harmonyInstance.Patch(dailySummaryOpenMethod, prefix: new HarmonyMethod(sleepFixPatch));


            var consoleOpenMethod = AccessTools.Method(typeof(ConsoleUI), "SetIsOpen");
            var enableConsolePatch = AccessTools.Method(typeof(ForceConsoleEnabledPatch), "PrefixMethod");
            harmonyInstance.Patch(consoleOpenMethod, prefix: new HarmonyMethod(enableConsolePatch));

            var consoleDeselectedMethod = AccessTools.Method(typeof(ConsoleUI), "Deselected");
            // Deselected is patched only when the method is found, so its absence leaves that part
            // of the console unpatched.
            if (consoleDeselectedMethod != null)
            {
                var consoleDeselectedPatch = AccessTools.Method(typeof(ConsoleDeselectedPatch), "PrefixMethod");
                harmonyInstance.Patch(consoleDeselectedMethod, prefix: new HarmonyMethod(consoleDeselectedPatch));
            }

            // The type array picks the SubmitCommand overload that takes a List<string>.
            var consoleCommandSentMethod = AccessTools.Method(typeof(ScheduleOne.Console), "SubmitCommand", new Type[] { typeof(List<string>) });
            var consoleCommandSentPatch = AccessTools.Method(typeof(ConsoleCommandSentPatch), "PrefixMethod");
            harmonyInstance.Patch(consoleCommandSentMethod, prefix: new HarmonyMethod(consoleCommandSentPatch));

            var gameSettingsWindowStartMethod = AccessTools.Method(typeof(GameSettingsWindow), "Start");
            var allowConsoleForNonHostPatch = AccessTools.Method(typeof(AllowConsoleForNonHost), "PostfixMethod");
            harmonyInstance.Patch(gameSettingsWindowStartMethod, postfix: new HarmonyMethod(allowConsoleForNonHostPatch));


            var pauseMethod = AccessTools.Method(typeof(PauseMenu), "Pause");
            var pausePatch = AccessTools.Method(typeof(PreventPauseOnChatExit), "Prefix");
            harmonyInstance.Patch(pauseMethod, prefix: new HarmonyMethod(pausePatch));

            var vehicleModMenuMethod = AccessTools.Method(typeof(VehicleModMenu), "RefreshSelectionIndicator");
            var vehicleModMenuPatch = AccessTools.Method(typeof(VehicleModMenuFixPolicePatch), "PrefixMethod");
            harmonyInstance.Patch(vehicleModMenuMethod, prefix: new HarmonyMethod(vehicleModMenuPatch));

            // One BlockVehicleInChat prefix guards exiting, throttle and steering, so all three
            // are ignored under the same conditions.
            harmonyInstance.Patch(AccessTools.Method(typeof(LandVehicle), "ExitVehicle"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(BlockVehicleInChat), "Prefix")));
            harmonyInstance.Patch(AccessTools.Method(typeof(LandVehicle), "ApplyThrottle"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(BlockVehicleInChat), "Prefix")));
            harmonyInstance.Patch(AccessTools.Method(typeof(LandVehicle), "UpdateSteerAngle"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(BlockVehicleInChat), "Prefix")));

            // OnPlayerJoin and OnPlayerLeft are attached as prefixes, so their code runs before
            // the bodies of OnStartClient and OnStopClient.
            var playerOnStartClientMethod = AccessTools.Method(typeof(Player), "OnStartClient");
            var playerOnStartClientPatch = AccessTools.Method(typeof(OnPlayerJoin), "Postfix");
            harmonyInstance.Patch(playerOnStartClientMethod, prefix: new HarmonyMethod(playerOnStartClientPatch));

            var playerOnStopClientMethod = AccessTools.Method(typeof(Player), "OnStopClient");
            var playerOnStopClientPatch = AccessTools.Method(typeof(OnPlayerLeft), "Postfix");
            harmonyInstance.Patch(playerOnStopClientMethod, prefix: new HarmonyMethod(playerOnStopClientPatch));

            var chemistUIElementMethod = AccessTools.Method(typeof(ChemistUIElement), "RefreshUI");
            var chemistUIElementPatch = AccessTools.Method(typeof(ChemistUIElementFixPatch), "PrefixMethod");
            harmonyInstance.Patch(chemistUIElementMethod, prefix: new HarmonyMethod(chemistUIElementPatch));
        }

        #region steam stuff

        public static void SetSteamAppIdEnvironment()
        {
            // Only empty or missing variables get the constant; an id already in the environment
            // is kept.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SteamAppId")))
                Environment.SetEnvironmentVariable("SteamAppId", SteamAppId);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SteamGameId")))
                Environment.SetEnvironmentVariable("SteamGameId", SteamAppId);
        }

        /// <summary>
        /// Returns true at once if the game's SteamManager is already initialized. Otherwise it
        /// retries SteamAPI.Init and, on success, sets the manager's instance and static flags and
        /// calls its OnEnable, so the game sees Steam as started. Any Init failure or exception is
        /// logged and gives false.
        /// </summary>
        public static bool EnsureSteamInitialized()
        {
            if (SteamManager.Initialized)
                return true;

            // Set before Init because SteamAPI.Init can take the app id from these environment
            // variables.
            SetSteamAppIdEnvironment();

            try
            {
                if (!SteamAPI.Init())
                {
                    Debug.LogWarning($"[DalviraClientMod] SteamAPI_Init() retry failed, Steam must be running with the same admin rights as the game.");
                    return false;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[DalviraClientMod] SteamAPI_Init() retry failed: {e}");
                return false;
            }

            SteamManager steamManager = SteamManager.s_instance;
            steamManager.m_bInitialized = true;
            SteamManager.s_EverInitialized = true;
            steamManager.OnEnable();

            // A listener that throws is logged, and the method still returns true.
            try
            {
                SteamManager.OnSteamInitialized?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[DalviraClientMod] OnSteamInitialized handler failed: {e}");
            }

            Debug.Log("[DalviraClientMod] Steam initialized by the client mod.");
            return true;
        }

        /// <summary>
        /// Requests a session ticket for the local Steam ID into a 1024-byte buffer. The array is
        /// then trimmed to the reported size and hex-encoded with two lowercase digits per byte, so
        /// the bytes 0x0A and 0xFF become "0aff".
        /// </summary>
        public static string GetSteamAuthTicket()
        {
            byte[] pTicket = new byte[1024];
            SteamNetworkingIdentity steamNetworkingIdentity = default(SteamNetworkingIdentity);
            steamNetworkingIdentity.m_eType = ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID;
            steamNetworkingIdentity.SetSteamID(SteamUser.GetSteamID());
            uint ticketSize;
            SteamUser.GetAuthSessionTicket(pTicket, pTicket.Length, out ticketSize, ref steamNetworkingIdentity);
            Array.Resize<byte>(ref pTicket, (int)ticketSize);
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (byte b in pTicket)
            {
                stringBuilder.AppendFormat("{0:x2}", b);
            }
            return stringBuilder.ToString();
        }

        #endregion

        public static void OnHMessage(string command, string data)
        {
            // Unknown commands fall through the switch and are ignored.
            switch (command)
            {
                case "request_steam_ticket":
                    SendAuthTicket();
                    break;
                case "console_access":
                    // bool.Parse accepts "true" or "false" in any letter case and throws on other
                    // text. FindObjectOfType(true) also finds an inactive settings window. Its
                    // Blocker is hidden when access is granted and shown when it is revoked.
                    var access = bool.Parse(data);
                    IS_CONSOLE_ALLOWED = access;
                    var settingsWindow = GameObject.FindObjectOfType<GameSettingsWindow>(true);
                    if (settingsWindow != null) settingsWindow.Blocker.SetActive(!access);
                    break;
                case "teleport":
                    // Coordinates arrive as three comma-separated integers in thousandths, so
                    // "1500,-2000,250" moves the local player to (1.5, -2.0, 0.25). Any other
                    // number of parts is ignored.
                    var splitPos = data.Split(',');
                    if (splitPos.Length == 3)
                    {
                        var x = int.Parse(splitPos[0]);
                        var y = int.Parse(splitPos[1]);
                        var z = int.Parse(splitPos[2]);
                        float fx = (x / 1000f);
                        float fy = (y / 1000f);
                        float fz = (z / 1000f);
                        Player.Local.transform.position = new Vector3(fx, fy, fz);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs when the server sends "request_steam_ticket" and replies with the hex string from
        /// GetSteamAuthTicket.
        /// </summary>
        public static void SendAuthTicket()
        {
            ClientMessageHandler.SendMessage("steam_ticket", GetSteamAuthTicket());
        }
    }

    public static class ChemistUIElementFixPatch
    {
        /// <summary>
        /// Replaces RefreshUI completely, because every path returns false and the game method
        /// never runs. Each null or wrong-type link from chemist to configuration, stations,
        /// selected objects or icon array logs a warning and leaves the icons unchanged.
        /// </summary>
        public static bool PrefixMethod(ChemistUIElement __instance)
        {
            if (__instance.AssignedChemist == null)
            {
                Debug.LogWarning("RefreshUI: AssignedChemist is null");
                return false;
            }

            if (__instance.AssignedChemist.Configuration == null)
            {
                Debug.LogWarning("RefreshUI: AssignedChemist.Configuration is null");
                return false;
            }

            var chemistConfiguration = __instance.AssignedChemist.Configuration as ChemistConfiguration;
            if (chemistConfiguration == null)
            {
                Debug.LogWarning("RefreshUI: Configuration is not a ChemistConfiguration");
                return false;
            }
            if (chemistConfiguration.Stations == null)
            {
                Debug.LogWarning("RefreshUI: chemistConfiguration.Stations is null");
                return false;
            }
            if (chemistConfiguration.Stations.SelectedObjects == null)
            {
                Debug.LogWarning("RefreshUI: chemistConfiguration.Stations.SelectedObjects is null");
                return false;
            }
            if (__instance.StationsIcons == null)
            {
                Debug.LogWarning("RefreshUI: StationsIcons is null");
                return false;
            }

            // Icon i shows the icon of selected station i. It is hidden when that station, its
            // item or the item's icon is missing, or when fewer stations are selected. With three
            // icons and one station, only the first is shown. Null icon slots are skipped.
            for (int i = 0; i < __instance.StationsIcons.Length; i++)
            {
                if (__instance.StationsIcons[i] == null) continue;

                if (chemistConfiguration.Stations.SelectedObjects.Count > i)
                {
                    BuildableItem buildableItem = chemistConfiguration.Stations.SelectedObjects[i];
                    if (buildableItem != null && buildableItem.ItemInstance != null && buildableItem.ItemInstance.Icon != null)
                    {
                        __instance.StationsIcons[i].sprite = buildableItem.ItemInstance.Icon;
                        __instance.StationsIcons[i].enabled = true;
                    }
                    else
                    {
                        __instance.StationsIcons[i].enabled = false;
                    }
                }
                else
                {
                    __instance.StationsIcons[i].enabled = false;
                }
            }

            return false;
        }
    }
    
    public class OnPlayerLeft {
        /// <summary>
        /// Every client tells voice chat about the leaving player. Only the host also removes the
        /// player from host voice chat and broadcasts a red leave line.
        /// </summary>
        public static void Postfix(Player __instance)
        {
            VoiceChat.OnPlayerLeft(__instance);
            if (InstanceFinder.IsHost)
            {
                HostVoiceChat.OnPlayerDisconnected(__instance.PlayerCode);
                ClientMessageHandler.BroadcastClientMessage("add_chat_message", "<color=#bd1c1c>" + __instance.PlayerName + " left the party!</color>");
            }
        }
    }

    public class OnPlayerJoin
    {
        /// <summary>
        /// Only the host broadcasts the green join line; on other clients this does nothing.
        /// </summary>
        public static void Postfix(Player __instance)
        {
            if (InstanceFinder.IsHost)
                ClientMessageHandler.BroadcastClientMessage("add_chat_message", "<color=#5dd42f>" + __instance.PlayerName + " joined the party!</color>");
        }
    }
    public class BlockVehicleInChat
    {
        public static bool Prefix()
        {
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            // Returning false cancels the vehicle action while any UI element is registered on the
            // player camera, or within 0.1 s after chat closed.
            if ((cam && cam.activeUIElements.Count > 0) || HChat.lastClose.AddSeconds(0.1f) > DateTime.Now) return false;
            return true;
        }
    }

    public class BlockWhenUIPatch
    {
        public static bool Prefix()
        {
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            // Same check on registered UI elements as BlockVehicleInChat, but without the
            // chat-close delay.
            if (cam && cam.activeUIElements.Count > 0) return false;
            return true;
        }
    }

    public class VehicleModMenuFixPolicePatch
    {
        /// <summary>
        /// Runs before RefreshSelectionIndicator and always lets it run. A selected color, or a
        /// vehicle's owned color, that is not a key of colorToButton is replaced by the
        /// dictionary's first key. Both values are therefore keys when the game method runs, and
        /// the vehicle's OwnedColor is changed in the process.
        /// </summary>
        public static void PrefixMethod(VehicleModMenu __instance)
        {
            if (!__instance.colorToButton.ContainsKey(__instance.selectedColor)) __instance.selectedColor = __instance.colorToButton.Keys.First();
            if (!__instance.colorToButton.ContainsKey(__instance.currentVehicle.OwnedColor)) __instance.currentVehicle.OwnedColor = __instance.colorToButton.Keys.First();
        }
    }

    public static class AllowConsoleForNonHost
    {
        /// <summary>
        /// Runs after GameSettingsWindow.Start. The blocker is lifted when the server granted
        /// console access on a forced connection; otherwise it covers the settings on any client
        /// that is not also the server.
        /// </summary>
        private static void PostfixMethod(GameSettingsWindow __instance)
        {
            if (ServerManager.IS_CONSOLE_ALLOWED && ServerManager.ForceTugboatConnect) __instance.Blocker.SetActive(false);
            else __instance.Blocker.SetActive(!InstanceFinder.IsServer);
        }
    }

    /// <summary>
    /// The Escape that closes the chat, the server menu or the console must not also pause the
    /// game. The pause is skipped while chat or the menu is open, and for 0.2 s after any of the
    /// three closed.
    /// </summary>
    public class PreventPauseOnChatExit
    {
        public static bool Prefix()
        {
            if (HChat.IsOpen || DalviraServerMenu.IsShown) return false;
            DateTime now = DateTime.Now;
            // If chat closed at time t, a pause at t + 0.15 s is skipped and one at t + 0.25 s
            // goes through. The same window applies to the menu and console timestamps.
            if (HChat.lastClose.AddSeconds(0.2f) > now || DalviraServerMenu.lastClose.AddSeconds(0.2f) > now || ForceConsoleEnabledPatch.lastConsoleClose.AddSeconds(0.2f) > now) return false;
            return true;
        }
    }

    public class ServerSleepFixPatch
    {
        /// <summary>
        /// Skips opening the daily summary while the character creator is open; otherwise the game
        /// opens it as usual.
        /// </summary>
        public static bool PrefixMethod(DailySummary __instance)
        {
            var characterCreator = Singleton<ScheduleOne.CharacterCreator.CharacterCreator>.instance;
            if (characterCreator != null && characterCreator.IsOpen) return false;
            return true;
        }
    }

    public class ForceConsoleEnabledPatch
    {
        /// <summary>
        /// Initialized when the type is first used, so the pause window also covers the first 0.2 s
        /// after that.
        /// </summary>
        public static DateTime lastConsoleClose = DateTime.Now;

        public static bool PrefixMethod(ConsoleUI __instance, bool open)
        {
            // With chat or the server menu shown, the call is dropped and the console stays as it
            // was.
            if (HChat.IsOpen || DalviraServerMenu.IsShown) return false;

            if (!open) lastConsoleClose = DateTime.Now;

            // On a forced connection, every open or close asks the server for access. The answer
            // arrives later as "console_access" in OnHMessage, so this call still uses the current
            // flag.
            if (ServerManager.ForceTugboatConnect)
                ClientMessageHandler.SendMessage("request_console_access", "");

            // Only an open without permission, or outside a forced connection, falls through to
            // the game. Closing always takes the manual path below.
            if (open && (!ServerManager.IS_CONSOLE_ALLOWED || !ServerManager.ForceTugboatConnect)) return true;

            __instance.canvas.enabled = open;
            __instance.Container.gameObject.SetActive(open);
            __instance.InputField.SetTextWithoutNotify("");

            // Registering the console with the player camera makes the vehicle prefixes block
            // input while it is open. Closing removes the same name.
            if (open)
            {
                PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement(__instance.name);
                ScheduleOne.GameInput.IsTyping = true;
                __instance.StartCoroutine(FocusInputField());
            }
            else
            {
                PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement(__instance.name);
                ScheduleOne.GameInput.IsTyping = false;
            }

            return false;

            // The input field is selected by a coroutine one frame after the container was
            // activated, not in the same call.
            IEnumerator FocusInputField()
            {
                yield return null;
                EventSystem.current.SetSelectedGameObject(__instance.InputField.gameObject);
            }
        }
    }

    public class ConsoleDeselectedPatch
    {
        public static bool PrefixMethod()
        {
            // Keeps the game's Deselected handler from running while the console is under server
            // permission on a forced connection.
            if (ServerManager.IS_CONSOLE_ALLOWED && ServerManager.ForceTugboatConnect)  return false;
            return true;
        }
    }

    public class ConsoleCommandSentPatch
    {
        public static bool PrefixMethod(ScheduleOne.Console __instance, List<string> args)
        {
            // Without permission or outside a forced connection, the game's own SubmitCommand
            // handles the command.
            if (!ServerManager.IS_CONSOLE_ALLOWED || !ServerManager.ForceTugboatConnect)
                return true;

            // An empty list does nothing and still skips the game method.
            if (args.Count > 0)
            {
                // Every argument, including the command name, is lowercased in place. For example,
                // ["Give","Cash","5"] runs "give" with ["cash","5"] and sends "give cash 5" to the
                // server after it executes.
                for (int i = 0; i < args.Count; i++)
                {
                    args[i] = args[i].ToLower();
                }
                string text = args[0];
                ScheduleOne.Console.ConsoleCommand consoleCommand;
                if (ScheduleOne.Console.commands.TryGetValue(text, out consoleCommand))
                {
                    args.RemoveAt(0);
                    consoleCommand.Execute(args);
                    ClientMessageHandler.SendMessage("ran_console_command", text + " " + string.Join(" ", args));
                }
                else
                {
                    ScheduleOne.Console.LogWarning("Command '" + text + "' not found.", null);
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(ClientManager))]
    [HarmonyPatch("StartConnection")]
    [HarmonyPatch(new System.Type[] { })]
    static class HarmonyPatch_ForceTugBoatConnect
    {
        // Targets the parameterless StartConnection overload. In forced mode the transport is
        // treated as Multipass, and its client transport gets requestedIp as bind and client
        // address and UDPPort as port. Tugboat's StartConnection(false) then starts the client
        // side, and its result becomes the return value while the original is skipped. Without the
        // flag the game connects as usual.
        static bool Prefix(ClientManager __instance, ref bool __result)
        {
            if(ServerManager.ForceTugboatConnect)
            {
                Multipass transport = InstanceFinder.NetworkManager.TransportManager.Transport as Multipass;

                transport.ClientTransport.SetServerBindAddress(ServerManager.requestedIp, IPAddressType.IPv4);
                transport.ClientTransport.SetClientAddress(ServerManager.requestedIp);
                transport.ClientTransport.SetPort((ushort)ServerManager.UDPPort);

                __result = transport.GetComponent<Tugboat>().StartConnection(false);

                return false;
            }

            return true;
        }
    }
}
