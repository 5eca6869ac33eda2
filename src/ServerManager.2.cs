/*
 * Holds the client's connection settings and console flag as static state, installs the Harmony
 * patches that read them, and handles named commands from the server. Init creates a menu object
 * that persists across scenes and patches the daily summary, console, settings window, pause,
 * vehicle mod menu and three vehicle input methods. OnHMessage sends a Steam ticket, toggles
 * console access or moves the local player. Because the patches read the same static fields on
 * each call, a change made here applies on their next invocation.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using ScheduleOne.PlayerScripts;
using ScheduleOne.UI;
using ScheduleOne.UI.Settings;
using UnityEngine;
using Steamworks;

namespace ScheduleDedicatedServerClientMod.Repeat2
{
    public class ServerManager
    {
        /// <summary>
        /// In the shown code this is set only by the console_access message; the console, command
        /// and settings patches read it.
        /// </summary>
        public static bool IS_CONSOLE_ALLOWED = false;
        /// <summary>
        /// When true, connections go through the Tugboat patch and the console patches take over
        /// their methods.
        /// </summary>
        public static bool ForceTugboatConnect = false;
        /// <summary>
        /// Port handed to the client transport when the forced connection starts.
        /// </summary>
        public static int UDPPort = 38465;
        public static string requestedIp = "localhost";
        public static ConsoleUI console;
        
        public static async void Init()
        {
            Doorstop.Entrypoint.HLogger.Log($"Dedicated Server Client Mod started.");
            var go = new GameObject("DalviraServerMenu");
            go.AddComponent<DalviraServerMenu>();
            // Kept across scene loads so the menu survives level changes.
            GameObject.DontDestroyOnLoad(go);
            
            Harmony harmonyInstance = new Harmony("hytekgames.sdsclientmod.latefixes");
            var dailySummaryOpenMethod = AccessTools.Method(typeof(ScheduleOne.UI.DailySummary), nameof(ScheduleOne.UI.DailySummary.Open));
            var sleepFixPatch = AccessTools.Method(typeof(ServerSleepFixPatch), nameof(ServerSleepFixPatch.PrefixMethod));
            // The sleep fix runs before every DailySummary.Open call.
            harmonyInstance.Patch(dailySummaryOpenMethod, prefix: new HarmonyMethod(sleepFixPatch));

            // allow console for client
            var consoleOpenMethod = AccessTools.Method(typeof(ScheduleOne.UI.ConsoleUI), nameof(ScheduleOne.UI.ConsoleUI.SetIsOpen));
            var enableConsolePatch = AccessTools.Method(typeof(ForceConsoleEnabledPatch), nameof(ForceConsoleEnabledPatch.PrefixMethod));
            harmonyInstance.Patch(consoleOpenMethod, prefix: new HarmonyMethod(enableConsolePatch));

            // detect when client sends command
            var consoleCommandSentMethod = AccessTools.Method(typeof(ScheduleOne.Console), nameof(ScheduleOne.Console.SubmitCommand), new Type[] {typeof(List<string>)});
            // The lookup above passes an explicit parameter list to pick the SubmitCommand
            // overload that takes a List<string>, matching the prefix's args parameter.
            var consoleCommandSentPatch = AccessTools.Method(typeof(ConsoleCommandSentPatch), nameof(ConsoleCommandSentPatch.PrefixMethod));
            harmonyInstance.Patch(consoleCommandSentMethod, prefix: new HarmonyMethod(consoleCommandSentPatch));
            
            // unlock gamesettings setting
            var gameSettingsWindowStartMethod = AccessTools.Method(typeof(GameSettingsWindow), nameof(GameSettingsWindow.Start));
            // PostfixMethod is private, so it is looked up by its string name, because nameof
            // cannot reach it from here.
            var allowConsoleForNonHostPatch = AccessTools.Method(typeof(AllowConsoleForNonHost), "PostfixMethod");
            harmonyInstance.Patch(gameSettingsWindowStartMethod, postfix: new HarmonyMethod(allowConsoleForNonHostPatch));
            
            var pauseMethod = AccessTools.Method(typeof(ScheduleOne.UI.PauseMenu), nameof(ScheduleOne.UI.PauseMenu.Pause));
            var pausePatch = AccessTools.Method(typeof(PreventPauseOnChatExit), nameof(PreventPauseOnChatExit.Prefix));
            harmonyInstance.Patch(pauseMethod, prefix: new HarmonyMethod(pausePatch));

            var vehicleModMenuMethod = AccessTools.Method(typeof(ScheduleOne.UI.VehicleModMenu), nameof(ScheduleOne.UI.VehicleModMenu.RefreshSelectionIndicator));
            var vehicleModMenuPatch = AccessTools.Method(typeof(VehicleModMenuFixPolicePatch), nameof(VehicleModMenuFixPolicePatch.PrefixMethod));
            harmonyInstance.Patch(vehicleModMenuMethod, prefix: new HarmonyMethod(vehicleModMenuPatch));

            // disable hotkeys for various vehicle things

            harmonyInstance.Patch(
                AccessTools.Method(typeof(ScheduleOne.Vehicles.LandVehicle), nameof(ScheduleOne.Vehicles.LandVehicle.ExitVehicle)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(BlockVehicleInChat), nameof(BlockVehicleInChat.Prefix))));
            
            // ExitVehicle, ApplyThrottle and UpdateSteerAngle share one prefix, so all three are
            // skipped while a UI element is active or within 0.1 seconds after HChat.lastClose.
            harmonyInstance.Patch(
                AccessTools.Method(typeof(ScheduleOne.Vehicles.LandVehicle), nameof(ScheduleOne.Vehicles.LandVehicle.ApplyThrottle)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(BlockVehicleInChat), nameof(BlockVehicleInChat.Prefix))));

            harmonyInstance.Patch(
                AccessTools.Method(typeof(ScheduleOne.Vehicles.LandVehicle), nameof(ScheduleOne.Vehicles.LandVehicle.UpdateSteerAngle)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(BlockVehicleInChat), nameof(BlockVehicleInChat.Prefix))));
        }

        public static string GetSteamAuthTicket()
        {
            // The buffer's 1024 bytes are only its capacity; it is then trimmed to the size Steam
            // reports.
            byte[] buffer = new byte[1024];
            // The identity passed with the ticket request is set to the local user's own SteamID.
            SteamNetworkingIdentity identity = new SteamNetworkingIdentity();
            identity.m_eType = ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID;
            identity.SetSteamID(SteamUser.GetSteamID());
            
            // Call the method to retrieve the ticket and store the actual byte count in ticketSize
            SteamUser.GetAuthSessionTicket(buffer, buffer.Length, out uint ticketSize, ref identity);
            
            // Resize the ticket data array to match the actual ticketSize
            Array.Resize(ref buffer, (int) ticketSize);
            
            // Convert the ticket data to a hex string
            StringBuilder sb = new StringBuilder();
            foreach (byte b in buffer)
            {
                // Each byte becomes two lowercase hex digits, so the bytes 0x0A and 0xFF become
                // "0aff" and the string is twice the ticket length.
                sb.AppendFormat("{0:x2}", b);
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// Unknown commands fall through to the default case and are ignored.
        /// </summary>
        public static void OnHMessage(string command, string data)
        {
            switch (command)
            {
                case "request_steam_ticket":
                    SendAuthTicket();
                    break;
                case "console_access":
                    // bool.Parse accepts "true" or "false" in any letter case and throws on any
                    // other text.
                    bool isConsoleAccessAllowed = bool.Parse(data);
                    IS_CONSOLE_ALLOWED = isConsoleAccessAllowed;
                    // Passing true also finds an inactive settings window, so its blocker stays in
                    // step even while it is closed.
                    var gameSettingsWindow = GameObject.FindObjectOfType<GameSettingsWindow>(true);
                    if (gameSettingsWindow != null)
                        gameSettingsWindow.Blocker.SetActive(!isConsoleAccessAllowed);
                    break;
                case "teleport":
                    // The data must be three comma-separated integers in thousandths:
                    // "1500,-250,32000" moves the player to (1.5, -0.25, 32), and any other count
                    // of parts is ignored.
                    string[] coords = data.Split(',');
                    Debug.Log("GOT TP " + data);
                    if (coords.Length == 3)
                    {
                        int x = int.Parse(coords[0]); // divide by 1000
                        int y = int.Parse(coords[1]);
                        int z = int.Parse(coords[2]);
                        float realX = x / 1000f;
                        float realY = y / 1000f;
                        float realZ = z / 1000f;
                        Player.Local.transform.position = new Vector3(realX, realY, realZ);
                        Debug.Log("Teleporting to " + realX + "," + realY + "," + realZ);
                    }
                    break;
                default:
                    break;
            }
        }

        public static void SendAuthTicket()
        {
            // Called when the server sends request_steam_ticket.
            ClientMessageHandler.SendMessage("steam_ticket", GetSteamAuthTicket());
        }
    }
}
