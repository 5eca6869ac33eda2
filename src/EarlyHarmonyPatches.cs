/*
 * Harmony patches for the game client. Four prefixes replace ConfigurationReplicator's RPC logic
 * for NPC, number, object and object-list fields. Each one defers the update until LoadManager
 * finishes loading, and checks the configuration, index and field type before it applies the
 * value. While DalviraServerMenu.registerOnline is set, the Steam prefixes create public lobbies,
 * report one member per lobby and report any user as a friend. Other patches add a Tugboat
 * transport to Multipass and, when ServerManager flags allow it, force Tugboat as the client
 * transport and enable the console. Confirming exit sets a flag on the menu singleton.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Object;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using HarmonyLib;
using ScheduleOne.Management;
using ScheduleOne.NPCs;
using ScheduleOne.Persistence;
using ScheduleOne.UI;
using ScheduleOne.UI.MainMenu;
using Steamworks;
using UnityEngine;
namespace ScheduleDedicatedServerClientMod.Repeat2;

public class EarlyHarmonyPatches
{
    /// <summary>
    /// The attribute names no target, so Harmony calls TargetMethod to resolve it.
    /// </summary>
    [HarmonyPatch]
    public static class FixReceiveNPCField_NullRef
    {
        public static MethodBase TargetMethod()
        {
            // The target is matched by name prefix, so any suffix is accepted. FirstMethod returns
            // only the first match, so if several methods share the prefix only one of them is
            // patched.
            return AccessTools.FirstMethod(typeof(ConfigurationReplicator), (MethodInfo method) => method.Name.StartsWith("RpcLogic___ReceiveNPCField_"));
        }

        /// <summary>
        /// Every path returns false, so the original RPC logic never runs. The field is updated
        /// only in _Execute, either right away or after loading completes.
        /// </summary>
        public static bool Prefix(ConfigurationReplicator __instance, int fieldIndex, NetworkObject npcObject)
        {
            if (LoadManager.Instance.IsLoading)
            {
                // While loading, the update is queued on onLoadComplete. The local function
                // captures fieldIndex and npcObject, so the queued call applies the values from
                // this RPC.
                LoadManager.Instance.onLoadComplete.AddListener(_Execute);
            }
            else
            {
                _Execute();
            }
            void _Execute()
            {
                // _Execute removes itself first, so a queued update runs only once even if
                // onLoadComplete is invoked again.
                LoadManager.Instance.onLoadComplete.RemoveListener(_Execute);
                if (__instance.Configuration == null)
                {
                    // A null Configuration is replaced by a new EntityConfiguration built over a
                    // fresh replicator with null arguments. Execution then continues into the
                    // Fields check below.
                    __instance.Configuration = new EntityConfiguration(new ConfigurationReplicator(), null, null);
                    Debug.LogError($"The object {__instance} had a null configuration in ReceiveNPCField");
                }
                // With 3 fields, an index of 3 or -1 is logged and ignored instead of throwing.
                if (__instance.Configuration.Fields == null || fieldIndex < 0 || fieldIndex >= __instance.Configuration.Fields.Count)
                {
                    Debug.LogWarning($"Invalid field index or Configuration.Fields is null: {fieldIndex}");
                    return;
                }
                // The type pattern also rejects a null entry at a valid index.
                if (!(__instance.Configuration.Fields[fieldIndex] is NPCField npcField))
                {
                    Debug.LogWarning($"Field at index {fieldIndex} is not an NPCField");
                    return;
                }
                NPC npcComponent = null;
                // A null npcObject reaches SetNPC as a null NPC, and so does an object without an
                // NPC component.
                if (npcObject != null)
                {
                    npcComponent = npcObject.GetComponent<NPC>();
                }
                npcField.SetNPC(npcComponent, false);
            }
            return false;
        }
    }

    [HarmonyPatch]
    public static class FixReceiveNumberField_NullRef
    {
        public static MethodBase TargetMethod()
        {
            // Same name-prefix lookup, here for the number-field RPC logic.
            return AccessTools.FirstMethod(typeof(ConfigurationReplicator), (MethodInfo method) => method.Name.StartsWith("RpcLogic___ReceiveNumberField_"));
        }

        public static bool Prefix(ConfigurationReplicator __instance, int fieldIndex, float value)
        {
            // The same defer-until-loaded flow as the NPC handler, capturing fieldIndex and value.
            if (LoadManager.Instance.IsLoading)
            {
                LoadManager.Instance.onLoadComplete.AddListener(_Execute);
            }
            else
            {
                _Execute();
            }
            void _Execute()
            {
                LoadManager.Instance.onLoadComplete.RemoveListener(_Execute);
                if (__instance.Configuration == null)
                {
                    __instance.Configuration = new EntityConfiguration(new ConfigurationReplicator(), null, null);
                    Debug.LogError($"The object {__instance} had a null configuration in ReceiveNumberField");
                }
                if (__instance.Configuration.Fields == null || fieldIndex < 0 || fieldIndex >= __instance.Configuration.Fields.Count)
                {
                    Debug.LogWarning($"Invalid field index or Configuration.Fields is null: {fieldIndex}");
                    return;
                }
                // Unlike the NPC handler, a type mismatch only logs here without returning.
                // Because nothing follows the else, the effect is the same.
                if (!(__instance.Configuration.Fields[fieldIndex] is NumberField numberField))
                {
                    Debug.LogWarning($"Field at index {fieldIndex} is not a NumberField");
                }
                else
                {
                    numberField.SetValue(value, false);
                }
            }
            return false;
        }
    }

    [HarmonyPatch]
    public static class FixReceiveObjectField_NullRef
    {
        public static MethodBase TargetMethod()
        {
            // Same name-prefix lookup, for the object-field RPC logic.
            return AccessTools.FirstMethod(typeof(ConfigurationReplicator), (MethodInfo method) => method.Name.StartsWith("RpcLogic___ReceiveObjectField_"));
        }

        public static bool Prefix(ConfigurationReplicator __instance, int fieldIndex, NetworkObject obj)
        {
            if (LoadManager.Instance.IsLoading)
            {
                LoadManager.Instance.onLoadComplete.AddListener(_Execute);
            }
            else
            {
                _Execute();
            }
            void _Execute()
            {
                LoadManager.Instance.onLoadComplete.RemoveListener(_Execute);
                if (__instance.Configuration == null)
                {
                    __instance.Configuration = new EntityConfiguration(new ConfigurationReplicator(), null, null);
                    Debug.LogError($"The object {__instance} had a null configuration in ReceiveObjectField");
                }
                // Null Fields and a bad index are checked separately so each logs its own error.
                // The index error also reports the field count.
                if (__instance.Configuration.Fields == null)
                {
                    Debug.LogError("ReceiveObjectField called with null Configuration.Fields");
                    return;
                }
                if (fieldIndex < 0 || fieldIndex >= __instance.Configuration.Fields.Count)
                {
                    Debug.LogError($"ReceiveObjectField called with invalid field index: {fieldIndex}, Fields count: {__instance.Configuration.Fields.Count}");
                    return;
                }
                if (!(__instance.Configuration.Fields[fieldIndex] is ObjectField objectField))
                {
                    Debug.LogError("ReceiveObjectField called with non-ObjectField (index " + fieldIndex + ", configuration type " + __instance.Configuration.GetType()?.ToString() + ")");
                    return;
                }
                ScheduleOne.EntityFramework.BuildableItem objectComponent = null;
                if (obj != null)
                {
                    // GetComponent gives null when obj has no BuildableItem, and that null is
                    // passed on to SetObject.
                    objectComponent = obj.GetComponent<ScheduleOne.EntityFramework.BuildableItem>();
                }
                objectField.SetObject(objectComponent, false);
            }
            return false;
        }
    }

    [HarmonyPatch]
    public static class FixReceiveObjectListField_NullRef
    {
        public static MethodBase TargetMethod()
        {
            // Same name-prefix lookup, for the object-list RPC logic.
            return AccessTools.FirstMethod(typeof(ConfigurationReplicator), (MethodInfo method) => method.Name.StartsWith("RpcLogic___ReceiveObjectListField_"));
        }

        public static bool Prefix(ConfigurationReplicator __instance, int fieldIndex, List<NetworkObject> objects)
        {
            if (LoadManager.Instance.IsLoading)
            {
                LoadManager.Instance.onLoadComplete.AddListener(_Execute);
            }
            else
            {
                _Execute();
            }
            void _Execute()
            {
                LoadManager.Instance.onLoadComplete.RemoveListener(_Execute);

                if (__instance.Configuration == null)
                {
                    __instance.Configuration = new EntityConfiguration(new ConfigurationReplicator(), null, null);
                    Debug.LogError($"The object {__instance} had a null configuration in ReceiveObjectListField");
                }
                if (__instance.Configuration.Fields == null)
                {
                    Debug.LogError("ReceiveObjectListField called with null Configuration.Fields");
                    return;
                }
                if (fieldIndex < 0 || fieldIndex >= __instance.Configuration.Fields.Count)
                {
                    Debug.LogError($"ReceiveObjectListField called with invalid field index: {fieldIndex}, Fields count: {__instance.Configuration.Fields.Count}");
                    return;
                }
                if (!(__instance.Configuration.Fields[fieldIndex] is ObjectListField objectListField))
                {
                    Debug.LogError($"Field at index {fieldIndex} is not an ObjectListField");
                    return;
                }
                // A null list sets the field to an empty list, where the index and type checks
                // above leave the field untouched.
                if (objects == null)
                {
                    Debug.LogWarning("ReceiveObjectListField called with null objects list");
                    objectListField.SetList(new List<ScheduleOne.EntityFramework.BuildableItem>(), false);
                    return;
                }

                // Null entries and objects without a BuildableItem are dropped, so the result can
                // be shorter than the input. Five objects with one null and one lacking the
                // component give three items.
                List<ScheduleOne.EntityFramework.BuildableItem> list = new List<ScheduleOne.EntityFramework.BuildableItem>();
                for (int i = 0; i < objects.Count; i++)
                {
                    if (objects[i] != null)
                    {
                        ScheduleOne.EntityFramework.BuildableItem component = objects[i].GetComponent<ScheduleOne.EntityFramework.BuildableItem>();
                        if (component != null)
                        {
                            list.Add(component);
                        }
                    }
                }
                objectListField.SetList(list, false);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(SteamMatchmaking), "CreateLobby")]
    public static class SteamMatchmaking_CreateLobby
    {
        private static void Prefix(ref ELobbyType eLobbyType, ref int cMaxMembers)
        {
            // The arguments change only while registerOnline is set. Otherwise the caller's lobby
            // type and size pass through unchanged.
            if (DalviraServerMenu.registerOnline)
            {
                eLobbyType = ELobbyType.k_ELobbyTypePublic;
                // The requested lobby type and member limit are overwritten by reference before
                // Steam receives them.
                cMaxMembers = 999;
            }
        }
    }

    [HarmonyPatch(typeof(SteamMatchmaking), "GetNumLobbyMembers")]
    public static class SteamMatchmaking_GetNumLobbyMembers
    {
        /// <summary>
        /// While registerOnline is set, this returns 1 for any lobby and skips the Steam call.
        /// Otherwise the original runs.
        /// </summary>
        private static bool Prefix(ref int __result)
        {
            if (DalviraServerMenu.registerOnline)
            {
                __result = 1;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(SteamFriends), "GetFriendRelationship")]
    public static class SteamFriends_GetFriendRelationship
    {
        /// <summary>
        /// While registerOnline is set, every queried ID is reported as a friend. The steamIDFriend
        /// parameter itself is never read.
        /// </summary>
        private static bool Prefix(CSteamID steamIDFriend, ref EFriendRelationship __result)
        {
            if (DalviraServerMenu.registerOnline)
            {
                __result = EFriendRelationship.k_EFriendRelationshipFriend;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ConsoleUI))]
    [HarmonyPatch("IS_CONSOLE_ENABLED", MethodType.Getter)]
    public class IsConsoleEnabledPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(ref bool __result)
        {
            // Both flags must be true to force the getter to true. In any other case the original
            // getter decides.
            if (ServerManager.IS_CONSOLE_ALLOWED && ServerManager.ForceTugboatConnect)
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Multipass), "Initialize")]
    public static class MultipassAddTugboat
    {
        /// <summary>
        /// Parameters with a triple underscore before a name inject the private fields of that
        /// name, here _transports and _clientTransport, by reference. A Tugboat component is added
        /// and appended to the transport list before the original Initialize runs, on each
        /// Multipass that initializes.
        /// </summary>
        private static void Prefix(Multipass __instance, ref List<FishNet.Transporting.Transport> ____transports, ref FishNet.Transporting.Transport ____clientTransport)
        {
            Tugboat tugboat = __instance.gameObject.AddComponent<Tugboat>();
            ____transports.Add(tugboat);
        }
    }

    [HarmonyPatch(typeof(ConfirmExitScreen), "ConfirmExit")]
    public static class ConfirmExitScreenPatch
    {
        private static void Prefix(ConfirmExitScreen __instance)
        {
            // This prefix returns void, so the original ConfirmExit still runs after the flag is
            // set on the menu singleton.
            DalviraServerMenu.Instance.cancelled = true;
        }
    }

    /// <summary>
    /// The patch targets only the SetClientTransport overload that takes one int.
    /// </summary>
    [HarmonyPatch(typeof(Multipass))]
    [HarmonyPatch("SetClientTransport")]
    [HarmonyPatch(new Type[] { typeof(int) })]
    private static class HarmonyPatch_FishNetTransport
    {
        private static bool Prefix(Multipass __instance, int index, ref FishNet.Transporting.Transport ____clientTransport)
        {
            if (ServerManager.ForceTugboatConnect)
            {
                // The requested index is ignored. The client transport becomes the Tugboat that
                // MultipassAddTugboat added, or null if the GameObject has no Tugboat component.
                ____clientTransport = __instance.GetComponent<Tugboat>();
                return false;
            }
            return true;
        }
    }
}
