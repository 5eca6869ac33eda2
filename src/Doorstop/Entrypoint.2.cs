/*
 * Startup for the client mod: it resets a plain-text log file, loads three dependency assemblies
 * from bytes supplied by ClientModLoader, and runs ClientModLoader.Load. It then waits for the
 * game's MusicPlayer singleton before calling ServerManager.Init.
 */
using ScheduleDedicatedServerClientMod;
using ScheduleOne.Audio;
using ScheduleOne.PlayerScripts;
using HarmonyLib;
using System;
using System.Reflection;
using System.IO;
using ScheduleOne.GameTime;
using ScheduleOne.Persistence;
using ScheduleOne.DevUtilities;
using UnityEngine;
using System.Threading.Tasks;

namespace Doorstop.Repeat2
{
	public class Entrypoint
	{
		public class HLogger
		{
			/// <summary>
			/// The path is relative, so it resolves against the process working directory.
			/// </summary>
			public static string path = "Schedule I_Data/hostclientmod.log";
			public static void Clear()
			{
				DateTime now = DateTime.Now;
				// WriteAllText overwrites any earlier log, and the header records how many
				// milliseconds passed since the process started.
				File.WriteAllText(path, $"ScheduleI process started {(long)(now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMilliseconds}ms ago, logging session started at {now}.\n");
			}
			public static void Log(object o) => File.AppendAllText(path, o.ToString() + "\n");
			public static void LogWarning(object o) => File.AppendAllText(path, "[Warning] " + o.ToString() + "\n");
            public static void LogError(object o) => File.AppendAllText(path, "[Error] " + o.ToString() + "\n");
		}

        /// <summary>
        /// Being async void, this returns to its caller at the first await.
        /// </summary>
        public static async void Start()
        {
			HLogger.Clear();
            try
            {
				// If any load throws, the error is logged and startup still continues.
				Assembly.Load(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.0Harmony.dll"));
				Assembly.Load(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.SemanticVersion.dll"));
				Assembly.Load(ClientModLoader.GetAssemblyBytes("ScheduleDedicatedServerClientMod.Dependencies.SharpZipLib.dll"));
			}
			catch (Exception ex) { HLogger.LogError("An error occurred when loading Harmony bytes!\n" + ex.ToString()); }
			ClientModLoader.Load();
			while (!Singleton<MusicPlayer>.Instance) await Task.Delay(1);
            // Reached only once the MusicPlayer singleton exists, which the loop above checks
            // about every millisecond.
            ServerManager.Init();
        }

	}
}
