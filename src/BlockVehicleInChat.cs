using System;
using HarmonyLib;
using ScheduleOne.DevUtilities;
using ScheduleOne.PlayerScripts;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod.Repeat2;

public class BlockVehicleInChat
{
    /// <summary>
    /// Shared prefix for exit, throttle and steering. Returning false skips the original, so keys
    /// typed into UI or just-closed chat don't drive the vehicle.
    /// </summary>
    public static bool Prefix()
    {
        var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
        // if the player camera exists and has active ui elements OR last chat close is not > 0.1 seconds ago
        if ((playerCamera && playerCamera.activeUIElements.Count > 0) || HChat.lastClose.AddSeconds(0.1f) > DateTime.Now)
        {
            return false;
        }
        return true;
    }
}
