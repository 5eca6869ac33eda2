/*
 * Installs Harmony patches that change how this client handles configuration RPCs, Steam lobbies,
 * the console, trash ticks, equipper RPCs, the death screen and FishNet transports.
 * ClientModLoader.InitHarmonyPatches scans this assembly for classes marked with HarmonyPatch,
 * which are the nested classes of EarlyHarmonyPatches, and patches each one on its own, so one
 * failing target leaves the rest working. The four ConfigurationReplicator prefixes replace the
 * generated RPC logic entirely; while LoadManager reports loading, each one parks its work on
 * onLoadComplete. Several patches only act when the static flags DalviraServerMenu.registerOnline
 * or ServerManager.ForceTugboatConnect are set. MultipassAddTugboat and
 * HarmonyPatch_FishNetTransport cooperate: the first adds a Tugboat component, and the second
 * makes it the client transport.
 */
using Doorstop;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ScheduleDedicatedServerClientMod
{
    /// <summary>
    /// Holds only nested patch classes; InitHarmonyPatches finds them by their HarmonyPatch
    /// attribute, not through this outer class.
    /// </summary>
    public class EarlyHarmonyPatches
    {
        [HarmonyPatch]
        public static class FixReceiveNPCField_NullRef
        {
            /// <summary>
            /// The RPC logic method carries a generated suffix after its name, so it is matched by
            /// prefix and the first match wins. If nothing matches, the patch of this class fails
            /// and is counted in InitHarmonyPatches.
            /// </summary>
            public static MethodBase TargetMethod()
            {
                return AccessTools.FirstMethod(typeof(global::ScheduleOne.Management.ConfigurationReplicator), (method) => method.Name.StartsWith("RpcLogic___ReceiveNPCField_"));
            }



            /// <summary>
            /// Harmony binds fieldIndex and npcObject by name to the original's parameters. The
            /// prefix always returns false, so the original handler never runs.
            /// </summary>
            public static bool Prefix(global::ScheduleOne.Management.ConfigurationReplicator __instance, int fieldIndex, FishNet.Object.NetworkObject npcObject)
            {
                // Removes itself from onLoadComplete before doing anything else, so a deferred run
                // fires only once. On a direct call, nothing was added, and the removal has
                // nothing to take away.
                void _Execute()
                {
                    global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.onLoadComplete.RemoveListener(_Execute);
                    // A missing Configuration is replaced by a fresh EntityConfiguration built
                    // around a new replicator. Its Fields may still be null or empty, which the
                    // next check handles.
                    if (__instance.Configuration == null)
                    {
                        __instance.Configuration = new global::ScheduleOne.Management.EntityConfiguration(new global::ScheduleOne.Management.ConfigurationReplicator(), null, null);
                        UnityEngine.Debug.LogError(string.Format("The object {0} had a null configuration in ReceiveNPCField", __instance));
                    }

                    // Rejects a null list or an out-of-range index before indexing. For example,
                    // with Fields.Count 3, index 3 or -1 only logs a warning and returns.
                    if (__instance.Configuration.Fields == null || fieldIndex < 0 || fieldIndex >= __instance.Configuration.Fields.Count)
                    {
                        UnityEngine.Debug.LogWarning($"Invalid field index or Configuration.Fields is null: {fieldIndex}");
                        return;
                    }

                    // The as cast yields null when the slot holds a different field type, and that
                    // case is logged rather than thrown.
                    var field = __instance.Configuration.Fields[fieldIndex] as global::ScheduleOne.Management.NPCField;
                    if (field == null)
                    {
                        UnityEngine.Debug.LogWarning($"Field at index {fieldIndex} is not an NPCField");
                        return;
                    }

                    global::ScheduleOne.NPCs.NPC npcComponent = null;

                    // A null network object clears the field, because a null NPC is passed on.
                    if (npcObject != null)
                    {
                        npcComponent = npcObject.GetComponent<global::ScheduleOne.NPCs.NPC>();
                    }

                    field.SetNPC(npcComponent, false);
                }

                // While a save is loading, the update is queued and applied once loading
                // completes; otherwise it is applied at once. Either way, the original is skipped.
                if (global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.IsLoading)
                {
                    global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.onLoadComplete.AddListener(_Execute);
                }
                else
                {
                    _Execute();
                }

                return false;
            }
        }

        [HarmonyPatch]
        public static class FixReceiveNumberField_NullRef
        {
            public static MethodBase TargetMethod()
            {
                return AccessTools.FirstMethod(typeof(global::ScheduleOne.Management.ConfigurationReplicator), (method) => method.Name.StartsWith("RpcLogic___ReceiveNumberField_"));
            }

            /// <summary>
            /// Same shape as the NPC handler, but it writes a float into a NumberField.
            /// </summary>
            public static bool Prefix(global::ScheduleOne.Management.ConfigurationReplicator __instance, int fieldIndex, float value)
            {
                void _Execute()
                {
                    global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.onLoadComplete.RemoveListener(_Execute);
                    if (__instance.Configuration == null)
                    {
                        __instance.Configuration = new global::ScheduleOne.Management.EntityConfiguration(new global::ScheduleOne.Management.ConfigurationReplicator(), null, null);
                        UnityEngine.Debug.LogError(string.Format("The object {0} had a null configuration in ReceiveNumberField", __instance));
                    }

                    // Same guard as in the NPC handler: a null Fields list or an index outside
                    // 0..Count-1 logs a warning and drops the value.
                    if (__instance.Configuration.Fields == null || fieldIndex < 0 || fieldIndex >= __instance.Configuration.Fields.Count)
                    {
                        UnityEngine.Debug.LogWarning($"Invalid field index or Configuration.Fields is null: {fieldIndex}");
                        return;
                    }

                    var field = __instance.Configuration.Fields[fieldIndex] as global::ScheduleOne.Management.NumberField;
                    if (field == null)
                    {
                        UnityEngine.Debug.LogWarning($"Field at index {fieldIndex} is not a NumberField");
                        return;
                    }

                    field.SetValue(value, false);
                }

                // The number update is deferred while loading and otherwise applied at once; the
                // original is always skipped.
                if (global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.IsLoading)
                {
                    global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.onLoadComplete.AddListener(_Execute);
                }
                else
                {
                    _Execute();
                }

                return false;
            }
        }

        [HarmonyPatch]
        public static class FixReceiveObjectField_NullRef
        {
            public static MethodBase TargetMethod()
            {
                return AccessTools.FirstMethod(typeof(global::ScheduleOne.Management.ConfigurationReplicator), (method) => method.Name.StartsWith("RpcLogic___ReceiveObjectField_"));
            }



            /// <summary>
            /// The ObjectField variant logs errors instead of warnings, and it reports a null
            /// Fields list and a bad index separately.
            /// </summary>
            public static bool Prefix(global::ScheduleOne.Management.ConfigurationReplicator __instance, int fieldIndex, FishNet.Object.NetworkObject obj)
            {
                void _Execute()
                {
                    global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.onLoadComplete.RemoveListener(_Execute);
                    if (__instance.Configuration == null)
                    {
                        __instance.Configuration = new global::ScheduleOne.Management.EntityConfiguration(new global::ScheduleOne.Management.ConfigurationReplicator(), null, null);
                        UnityEngine.Debug.LogError(string.Format("The object {0} had a null configuration in ReceiveObjectField", __instance));
                    }

                    if (__instance.Configuration.Fields == null)
                    {
                        UnityEngine.Debug.LogError("ReceiveObjectField called with null Configuration.Fields");
                        return;
                    }

                    // Logs the count as well, so a bad index can be compared with the list size,
                    // for example index 5 against Fields count 2.
                    if (fieldIndex < 0 || fieldIndex >= __instance.Configuration.Fields.Count)
                    {
                        UnityEngine.Debug.LogError($"ReceiveObjectField called with invalid field index: {fieldIndex}, Fields count: {__instance.Configuration.Fields.Count}");
                        return;
                    }

                    var field = __instance.Configuration.Fields[fieldIndex] as global::ScheduleOne.Management.ObjectField;
                    if (field == null)
                    {
                        UnityEngine.Debug.LogError($"ReceiveObjectField called with non-ObjectField (index {fieldIndex}, configuration type {__instance.Configuration?.GetType()})");
                        return;
                    }

                    // A null object, or one without a BuildableItem component, leaves item null,
                    // which clears the field.
                    global::ScheduleOne.EntityFramework.BuildableItem item = null;
                    
                    if (obj != null)
                    {
                        item = obj.GetComponent<global::ScheduleOne.EntityFramework.BuildableItem>();
                    }

                    field.SetObject(item, false);
                }

                // Same deferral rule as the other configuration handlers.
                if (global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.IsLoading)
                {
                    global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.onLoadComplete.AddListener(_Execute);
                }
                else
                {
                    _Execute();
                }

                return false;
            }
        }

        [HarmonyPatch]
        public static class FixReceiveObjectListField_NullRef
        {
            public static MethodBase TargetMethod() => AccessTools.FirstMethod(typeof(global::ScheduleOne.Management.ConfigurationReplicator), (method) => method.Name.StartsWith("RpcLogic___ReceiveObjectListField_"));

            /// <summary>
            /// Receives a list of network objects and turns it into the BuildableItem list that
            /// ObjectListField stores.
            /// </summary>
            public static bool Prefix(global::ScheduleOne.Management.ConfigurationReplicator __instance, int fieldIndex, System.Collections.Generic.List<FishNet.Object.NetworkObject> objects)
            {
                void _Execute()
                {
                    global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.onLoadComplete.RemoveListener(_Execute);
                    if (__instance.Configuration == null)
                    {
                        __instance.Configuration = new global::ScheduleOne.Management.EntityConfiguration(new global::ScheduleOne.Management.ConfigurationReplicator(), null, null);
                        UnityEngine.Debug.LogError(string.Format("The object {0} had a null configuration in ReceiveObjectListField", __instance));
                    }

                    if (__instance.Configuration.Fields == null)
                    {
                        UnityEngine.Debug.LogError("ReceiveObjectListField called with null Configuration.Fields");
                        return;
                    }

                    if (fieldIndex < 0 || fieldIndex >= __instance.Configuration.Fields.Count)
                    {
                        UnityEngine.Debug.LogError($"ReceiveObjectListField called with invalid field index: {fieldIndex}, Fields count: {__instance.Configuration.Fields.Count}");
                        return;
                    }

                    var field = __instance.Configuration.Fields[fieldIndex] as global::ScheduleOne.Management.ObjectListField;
                    if (field == null)
                    {
                        UnityEngine.Debug.LogError($"Field at index {fieldIndex} is not an ObjectListField");
                        return;
                    }

                    // A null incoming list clears the field to an empty list instead of being
                    // ignored.
                    if (objects == null)
                    {
                        UnityEngine.Debug.LogWarning("ReceiveObjectListField called with null objects list");
                        field.SetList(new System.Collections.Generic.List<global::ScheduleOne.EntityFramework.BuildableItem>(), false);
                        return;
                    }

                    var buildableItems = new System.Collections.Generic.List<global::ScheduleOne.EntityFramework.BuildableItem>();
                    // Skips null entries and objects without a BuildableItem component. For
                    // example, three objects of which one is null and one lacks the component give
                    // a list of one item.
                    for (int i = 0; i < objects.Count; i++)
                    {
                        if (objects[i] != null)
                        {
                            var item = objects[i].GetComponent<global::ScheduleOne.EntityFramework.BuildableItem>();
                            if (item != null)
                            {
                                buildableItems.Add(item);
                            }
                        }
                    }

                    field.SetList(buildableItems, false);
                }

                // Same deferral rule as the other configuration handlers.
                if (global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.IsLoading)
                {
                    global::ScheduleOne.DevUtilities.Singleton<global::ScheduleOne.Persistence.LoadManager>.Instance.onLoadComplete.AddListener(_Execute);
                }
                else
                {
                    _Execute();
                }

                return false;
            }
        }

        [HarmonyPatch(typeof(Steamworks.SteamMatchmaking), "CreateLobby")]
        public static class SteamMatchmaking_CreateLobby
        {
            /// <summary>
            /// When registerOnline is set, the caller's arguments are overwritten through ref, so
            /// the lobby is public with a cap of 999 whatever was requested.
            /// </summary>
            static void Prefix(ref Steamworks.ELobbyType eLobbyType, ref int cMaxMembers)
            {
                if (DalviraServerMenu.registerOnline)
                {
                    eLobbyType = Steamworks.ELobbyType.k_ELobbyTypePublic;
                    cMaxMembers = 999;
                }
            }
        }

        [HarmonyPatch(typeof(Steamworks.SteamMatchmaking), "GetNumLobbyMembers")]
        public static class SteamMatchmaking_GetNumLobbyMembers
        {
            /// <summary>
            /// With registerOnline set, Steam is not queried and the member count is reported as 1.
            /// </summary>
            static bool Prefix(ref int __result)
            {
                if (DalviraServerMenu.registerOnline)
                {
                    __result = 1;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Steamworks.SteamFriends), "GetFriendRelationship")]
        public static class SteamFriends_GetFriendRelationship
        {
            /// <summary>
            /// With registerOnline set, every Steam user is reported as a friend, and Steam is not
            /// queried.
            /// </summary>
            static bool Prefix(Steamworks.CSteamID steamIDFriend, ref Steamworks.EFriendRelationship __result)
            {
                if (DalviraServerMenu.registerOnline)
                {
                    __result = Steamworks.EFriendRelationship.k_EFriendRelationshipFriend;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(global::ScheduleOne.UI.ConsoleUI))]
        [HarmonyPatch("IsConsoleEnabled", MethodType.Getter)]
        public class IsConsoleEnabledPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(ref bool __result)
            {
                // The console getter is forced to true only when both ServerManager flags are set;
                // otherwise the game's own getter decides.
                if (ServerManager.IS_CONSOLE_ALLOWED && ServerManager.ForceTugboatConnect)
                {
                    __result = true;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch]
        public static class TrashItem_OnTick_Guard
        {
            /// <summary>
            /// Picks the instance method named OnTick; this yields null when the TrashItem type
            /// declares none.
            /// </summary>
            static MethodBase TargetMethod() =>
                AccessTools.GetDeclaredMethods(typeof(global::ScheduleOne.Trash.TrashItem))
                           .FirstOrDefault(m => m.Name == "OnTick" && !m.IsStatic);

            /// <summary>
            /// Returning false makes Harmony skip this class quietly, so a missing OnTick is logged
            /// once and not counted as a failed patch.
            /// </summary>
            static bool Prepare(MethodBase original)
            {
                if (original != null || TargetMethod() != null)
                    return true;

                Entrypoint.HLogger.Log("[DalviraClientMod] TrashItem_OnTick_Guard skipped: this game build has no TrashItem.OnTick.");
                return false;
            }

            
            static bool Prefix(global::ScheduleOne.Trash.TrashItem __instance)
            {
                // On a client with a local PlayerMovement, the original tick runs unchanged.
                if (global::ScheduleOne.DevUtilities.PlayerSingleton<global::ScheduleOne.PlayerScripts.PlayerMovement>.InstanceExists)
                    return true;

                // Without a local player, the tick is suppressed. Only the server still removes
                // trash that has fallen below y = -100; for example, trash at y = -150 is
                // destroyed, and trash at y = -50 is left alone.
                if (__instance != null && __instance.transform.position.y < -100f && FishNet.InstanceFinder.IsServer)
                    __instance.DestroyTrash();

                return false;
            }
        }

        [HarmonyPatch]
        public static class NetworkedEquipper_MissingHandler
        {
            /// <summary>
            /// Returns every matching declared method, so both RPC logic families are patched by
            /// this one class.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods() =>
                AccessTools.GetDeclaredMethods(typeof(global::ScheduleOne.Equipping.Framework.NetworkedEquipper))
                           .Where(m => m.Name.StartsWith("RpcLogic___Unequip_Client_") ||
                                       m.Name.StartsWith("RpcLogic___AddNetworkedEquippedItem_Server_"));




            /// <summary>
            /// The original runs only when the handler argument is non-null, and Harmony matches
            /// that argument by the name handler.
            /// </summary>
            static bool Prefix(global::ScheduleOne.Equipping.EquippedItemHandler handler) => handler != null;

        }

        [HarmonyPatch(typeof(FishNet.Transporting.Multipass.Multipass), "Initialize")]
        public static class MultipassAddTugboat
        {
            /// <summary>
            /// The four-underscore parameters give access to the private fields _transports and
            /// _clientTransport. Only the transport list is changed here.
            /// </summary>
            static void Prefix(FishNet.Transporting.Multipass.Multipass __instance,
                ref List<FishNet.Transporting.Transport> ____transports,
                ref FishNet.Transporting.Transport ____clientTransport)
            {
                // Adds a new Tugboat component to the Multipass GameObject and appends it to the
                // list before the original Initialize runs.
                FishNet.Transporting.Tugboat.Tugboat tugboat = __instance.gameObject.AddComponent<FishNet.Transporting.Tugboat.Tugboat>();

                ____transports.Add(tugboat);
            }
        }

        [HarmonyPatch(typeof(global::ScheduleOne.UI.MainMenu.ConfirmExitScreen), "ConfirmExit")]
        public static class ConfirmExitScreenPatch
        {
            /// <summary>
            /// Marks the server menu as cancelled before the exit proceeds.
            /// DalviraServerMenu.Instance must exist at that point.
            /// </summary>
            static void Prefix(global::ScheduleOne.UI.MainMenu.ConfirmExitScreen __instance)
            {
                DalviraServerMenu.Instance.cancelled = true;
            }
        }

        [HarmonyPatch(typeof(global::ScheduleOne.UI.DeathScreen), "Open")]
        public static class DeathScreen_ClientRespawn
        {
            /// <summary>
            /// Runs after Open, so it overrides the buttons Open set up. On a pure client, respawn
            /// is offered and loading a save is hidden; the host keeps the original layout.
            /// </summary>
            static void Postfix(global::ScheduleOne.UI.DeathScreen __instance)
            {
                if (FishNet.InstanceFinder.IsServer) return;
                __instance.respawnButton.gameObject.SetActive(true);
                __instance.loadSaveButton.gameObject.SetActive(false);
            }
        }

        [HarmonyPatch(typeof(FishNet.Transporting.Multipass.Multipass))]
        [HarmonyPatch("SetClientTransport")]
        [HarmonyPatch(new Type[] { typeof(int) })]
        static class HarmonyPatch_FishNetTransport
        {
            // When ForceTugboatConnect is set, the requested index is ignored and the client
            // transport becomes the first Tugboat component on the Multipass object, such as the
            // one MultipassAddTugboat adds.
            static bool Prefix(FishNet.Transporting.Multipass.Multipass __instance, int index, ref FishNet.Transporting.Transport ____clientTransport)
            {
                if (ServerManager.ForceTugboatConnect)
                {
                    ____clientTransport = __instance.GetComponent<FishNet.Transporting.Tugboat.Tugboat>();
                    return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Entry points for patch setup and for reading embedded resources.
    /// </summary>
    public static class ClientModLoader
    {
        /// <summary>
        /// Only calls InitHarmonyPatches, so all patching happens inside this call.
        /// </summary>
        public static async void Load()
        {
            InitHarmonyPatches();
        }

        public static void InitHarmonyPatches()
        {
            // Every patch class in the loop below is applied under this one Harmony instance.
            Harmony harmony = new Harmony("hytekgames.sdsclientmod");

            int failedPatchClasses = 0;
            foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                // Only annotated classes are patch classes here. Harmony takes a method named
                // Prefix or Postfix in any other class for a patch with no target and fails it;
                // those classes are patched by hand in ServerManager.Init.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                // Each class is patched inside its own try, so an exception only marks that class
                // as failed, and the loop goes on with the next class.
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    failedPatchClasses++;
                    Entrypoint.HLogger.LogError($"[DalviraClientMod] Patch class {type.FullName} FAILED (game update may have changed its target). Other patches continue.\n{ex}");
                }
            }

            // One summary line is written: success when every class patched, otherwise the number
            // of failed classes.
            if (failedPatchClasses == 0)
                Entrypoint.HLogger.Log("Harmony patches initialized.");
            else
                Entrypoint.HLogger.LogError($"[DalviraClientMod] Harmony patching finished with {failedPatchClasses} failed patch class(es) - some features may be degraded.");
        }

        /// <summary>
        /// Reads a whole manifest resource of this assembly into a byte array. A missing resource
        /// throws. A resource of 1000 bytes or fewer returns null; for example, 800 bytes yields
        /// null and 5000 bytes yields the array.
        /// </summary>
        public static byte[] GetAssemblyBytes(string embeddedResource)
        {
            byte[] dllBytes = null;

            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(embeddedResource))
            {
                if (stream == null)
                    throw new Exception(embeddedResource + " could not be found in embedded resources!");

                dllBytes = new byte[stream.Length];
                stream.Read(dllBytes, 0, (int)stream.Length);

                if (dllBytes.Length > 1000)
                {
                    return dllBytes;
                }
            }

            return null;
        }

        // Handling the process exit
        static void Parent_Exited(object sender, EventArgs e)
        {
            // Ends the current process at once when raised as an exit event handler.
            Process.GetCurrentProcess().Kill();
        }
    }
}
