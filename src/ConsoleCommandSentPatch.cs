/*
 * Takes over console command submission once the server has granted console access over the forced
 * connection: it lowercases every argument, runs a known command locally and reports the command
 * line to the server, and otherwise lets the original submission run.
 */
using HarmonyLib;
using ScheduleOne;
using ScheduleOne.DevUtilities;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using Console = ScheduleOne.Console;

namespace ScheduleDedicatedServerClientMod.Repeat2;

public class ConsoleCommandSentPatch
{
    public static bool PrefixMethod(Console __instance, List<string> args)
    {
        if (!(ServerManager.IS_CONSOLE_ALLOWED && ServerManager.ForceTugboatConnect))
            return true;
        
        if (args.Count == 0)
        {
            // Empty input is swallowed without running anything.
            return false;
        }
        for (int i = 0; i < args.Count; i++)
        {
            args[i] = args[i].ToLower();
        }

        string text = args[0];
        if (Console.commands.TryGetValue(text, out var consoleCommand))
        {
            args.RemoveAt(0);
            consoleCommand.Execute(args);
            // The command name was removed from args, so an input of "Give Cash 5" is reported as
            // "give cash 5".
            ClientMessageHandler.SendMessage("ran_console_command", text + " " + String.Join(" ", args));
        }
        else
        {
            Console.LogWarning("Command '" + text + "' not found.");
        }
        return false;
    }
}
