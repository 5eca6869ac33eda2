/*
 * Bootstraps the client mod once per process, entered through Start or StartHModding. Start sets a
 * flag on the AppDomain so later entries return early, resets the log file and loads the bundled
 * Harmony, SemanticVersion and SharpZipLib assemblies from embedded bytes. It then sets the Steam
 * app id environment and polls until MusicManager.Instance exists, before loading the mod and
 * initializing ServerManager. HLogger writes plain-text lines to a single log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using ScheduleOne.DevUtilities;
using ScheduleOne.Audio;
using ScheduleDedicatedServerClientMod;

namespace Doorstop
{
    public class Entrypoint
    {
        public static bool LoadedByHModding { get; private set; }
        public static void Unload()
        {
            UnityEngine.Debug.LogError("ScheduleDedicatedServerClientMod is not supporting HModding Unload.");
        }
        public static void StartHModding()
        {
            LoadedByHModding = true;
            // The warning is only logged; Start then returns at once because the flag is already
            // set.
            if (AppDomain.CurrentDomain.GetData("SyteRia.Started") != null) HLogger.LogWarning("Already started by Doorstop or MelonLoader, the HModding copy won't run. Remove the standalone install from the game folder.");
            Start();
        }
        public static async void Start()
        {
            // The flag is stored on the AppDomain, not in a static field, so separately loaded
            // copies of this assembly still see one shared value.
            if (AppDomain.CurrentDomain.GetData("SyteRia.Started") != null) return;
            AppDomain.CurrentDomain.SetData("SyteRia.Started", true);
            HLogger.Clear();

            try
            {
                Assembly.Load(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.0Harmony.dll"));
                Assembly.Load(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.SemanticVersion.dll"));
                Assembly.Load(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.SharpZipLib.dll"));
            }
            catch (Exception ex)
            {
                // A failed load is logged, and startup still continues.
                HLogger.LogError("An error occurred when loading Harmony bytes!\n" + ex.ToString());
            }


            ServerManager.SetSteamAppIdEnvironment();
            while (!MusicManager.Instance) await Task.Delay(1);

            ClientModLoader.Load();
            ServerManager.Init();
        }

        public class HLogger
        {
            public static string path = "Schedule I_Data/bisectclientmod.log";

            public static void Clear()
            {
                var startTime = DateTime.Now;
                // The cast truncates the elapsed time, so 1500.7 ms is written as 1500.
                File.WriteAllText(path, "ScheduleI process started " + (long)(startTime - Process.GetCurrentProcess().StartTime).TotalMilliseconds + "ms ago, logging session started at " + startTime.ToString() + ".\n");
            }
            /// <summary>
            /// Each call opens the file, appends one line and closes it. A null argument throws on
            /// ToString.
            /// </summary>
            public static void Log(object o) => File.AppendAllText(path, o.ToString() + "\n");
            public static void LogWarning(object o) => File.AppendAllText(path, "[Warning] " + o.ToString() + "\n");
            public static void LogError(object o) => File.AppendAllText(path, "[Error] " + o.ToString() + "\n");
        }
    }
}
