/*
 * Two patches open the console to non-host players. One hides the settings blocker after the
 * settings window starts, and the other takes over console opening and closing once access is
 * granted, asking the server for access on each call. Both read ServerManager.IS_CONSOLE_ALLOWED
 * and ForceTugboatConnect, which OnHMessage and the connection settings update.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet;
using UnityEngine;
using UnityEngine.EventSystems;
using ScheduleOne;
using ScheduleOne.DevUtilities;
using ScheduleOne.PlayerScripts;
using ScheduleOne.UI;
using ScheduleOne.UI.Settings;
namespace ScheduleDedicatedServerClientMod.Repeat2;

public static class AllowConsoleForNonHost
{
    static void PostfixMethod(GameSettingsWindow __instance)
    {
        // With access granted over the forced connection the blocker is hidden; otherwise it is
        // shown on every instance that is not the server.
        if (ServerManager.IS_CONSOLE_ALLOWED && ServerManager.ForceTugboatConnect)
            __instance.Blocker.SetActive(false);
        else
            __instance.Blocker.SetActive(!InstanceFinder.IsServer);
    }
}

public class ForceConsoleEnabledPatch
{
    /// <summary>
    /// Holds the time of the last close that passed the chat and menu check.
    /// </summary>
    public static DateTime lastConsoleClose = DateTime.Now;

    public static bool PrefixMethod(ConsoleUI __instance, bool open)
    {
        // REALLY important, otherwise any ui element's keystrokes would be messed with
        if (HChat.IsOpen || DalviraServerMenu.IsShown)
        {
            return false;
        }

        // Every close that gets past the check above is recorded.
        if (!open)
        {
            lastConsoleClose = DateTime.Now;
        }

        if (ServerManager.ForceTugboatConnect)
        {
            ClientMessageHandler.SendMessage("request_console_access", "");
        }

        // A close never takes this branch, so the UI element and typing flag are cleared below
        // even after access has been revoked.
        if (open && (!ServerManager.IS_CONSOLE_ALLOWED || !ServerManager.ForceTugboatConnect)) // Access won't always be allowed upon start, which means vanilla would be applied incorrectly
        {
            return true;
        }
        
        // rest is vanilla
        __instance.canvas.enabled = open;
        __instance.Container.gameObject.SetActive(open);
        __instance.InputField.SetTextWithoutNotify("");
        if (open)
        {
            PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement(__instance.name);
            GameInput.IsTyping = true;
            // Selection waits one frame in the local coroutine, which clears the selection and
            // then selects the input field.
            __instance.StartCoroutine(DelayedSetSelected());
        }
        else
        {
            PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement(__instance.name);
            GameInput.IsTyping = false;
        }

        return false; // dont call original method

        IEnumerator DelayedSetSelected()
        {
            yield return null;
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(__instance.InputField.gameObject);
        }
    }
}
