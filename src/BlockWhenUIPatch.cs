/*
 * Prefix that skips the patched method by returning false while the player camera has any active
 * UI element; otherwise the original runs.
 */
using ScheduleOne.DevUtilities;
using ScheduleOne.PlayerScripts;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod.Repeat2;

public class BlockWhenUIPatch
{
    public static bool Prefix()
    {
        var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
        if (playerCamera && playerCamera.activeUIElements.Count > 0)
        {
            return false;
        }
        return true;
    }
}
