/*
 * Starts the mod by applying the Harmony patch classes in the executing assembly under one Harmony
 * ID, and logs the outcome through HLogger. It also reads embedded resources from the same
 * assembly into byte arrays, and it has an event handler that ends the current process.
 */
using Doorstop.Entrypoint;
using HarmonyLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
namespace ScheduleDedicatedServerClientMod.Repeat2;


public static class ClientModLoader
{
    /// <summary>
    /// Entry point into the mod.
    /// </summary>
    public static async void Load()
    {
        InitHarmonyPatches();
    }

    public static void InitHarmonyPatches()
    {
        // Initialize harmony patching
        try
        {
            Harmony harmony = new Harmony("hytekgames.sdsclientmod");

            // PatchAll scans this assembly for classes marked with HarmonyPatch attributes, which
            // is how the nested patch classes in EarlyHarmonyPatches get applied. Any exception,
            // including one from the Harmony constructor, is caught and logged rather than thrown
            // to the caller.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            HLogger.Log("Harmony patches initialized.");
        }
        catch (Exception e)
        {
            HLogger.LogError("An error occurred when initializing Harmony patches from DalviraClientMod!" + '\n' + e.ToString());
        }
    }

    public static byte[] GetAssemblyBytes(string embeddedResource)
    {
        byte[] resourceBytes = null;

        var assembly = Assembly.GetExecutingAssembly();
        using (Stream resFilestream = assembly.GetManifestResourceStream(embeddedResource))
        {
            // A missing resource throws instead of returning null.
            if (resFilestream == null) throw new Exception($"{embeddedResource} could not be found in embedded resources!");

            resourceBytes = new byte[resFilestream.Length];
            resFilestream.Read(resourceBytes, 0, (int)resFilestream.Length);
            // Only a resource longer than 1000 bytes is returned. A stream of 1000 bytes or fewer
            // falls through to the null return below.
            if (resourceBytes.Length > 1000)
            {
                return resourceBytes;
            }
        }
        return null;
    }

    private static void Parent_Exited(object sender, EventArgs e)
    {
        Process.GetCurrentProcess().Kill();
    }
}
