// Stand-in of the game's own classes (the ScheduleOne namespaces) that the mod uses and patches, each
// doing the game's part in its plainest form.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using ScheduleOne.DevUtilities;
using ScheduleOne.EntityFramework;
using ScheduleOne.Management;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T instance;
        public static T Instance => instance ? instance : (instance = FindObjectOfType<T>(true));
        public static bool InstanceExists => Instance != null;
        protected virtual void Awake() { if (!instance) instance = (T)this; }
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        static T instance;
        public static T Instance => instance ? instance : null;
        public static bool InstanceExists => instance != null;
        protected virtual void Awake() { instance = (T)this; }
        protected virtual void OnDestroy() { if (instance == this) instance = null; }
    }

    public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        static T instance;
        public static T Instance => instance ? instance : (instance = FindObjectOfType<T>(true));
        public static bool InstanceExists => Instance != null;
        protected virtual void Awake() { if (!instance) instance = (T)this; }
    }
}

namespace ScheduleOne.Audio
{
    public class MusicManager : Singleton<MusicManager>
    {
        public bool TracksEnabled { get; private set; } = true;
        public void StopAndDisableTracks() => TracksEnabled = false;
    }
}

namespace ScheduleOne.Persistence
{
    public class SaveInfo { public string SavePath; }

    public class LoadManager : Singleton<LoadManager>
    {
        public enum ELoadStatus { None, LoadingScene, SpawningPlayer, LoadingData, Initializing }
        public static List<string> LoadHistory = new List<string>();
        public bool IsLoading;
        public bool IsGameLoaded;
        public SaveInfo ActiveSaveInfo;
        public float TimeSinceGameLoaded;
        public string LoadedGameFolderPath = string.Empty;
        public ELoadStatus LoadStatus;
        public UnityEvent onPreSceneChange = new UnityEvent();
        public UnityEvent onPreLoad = new UnityEvent();
        public UnityEvent onLoadComplete = new UnityEvent();
        public SaveInfo[] SaveGames = new SaveInfo[0];

        public void RefreshSaveInfo() => SaveGames = System.IO.Directory.Exists("Saves")
            ? System.IO.Directory.GetDirectories("Saves").Select(d => new SaveInfo { SavePath = d }).ToArray() : new SaveInfo[0];
        public void CleanUp() => LoadHistory.Add("Clean up");
    }
}

namespace ScheduleOne.Networking
{
    public class Lobby : Singleton<Lobby>
    {
        public ulong LobbyID;
        public Steamworks.CSteamID[] Players = new Steamworks.CSteamID[4];

        /// <summary>Makes a friends-only lobby with the game's four slots, as the game does when hosting.</summary>
        public void CreateLobby()
        {
            LobbyID = Steamworks.SteamMatchmaking.CreateLobby(Steamworks.ELobbyType.k_ELobbyTypeFriendsOnly, 4).m_SteamID;
            Players[0] = Steamworks.SteamUser.GetSteamID();
        }
    }
}

namespace ScheduleOne.CharacterCreator
{
    public class CharacterCreator : Singleton<CharacterCreator>
    {
        public bool IsOpen { get; set; }
    }
}

namespace ScheduleOne
{
    public static class GameInput
    {
        public static bool IsTyping;
    }
}

namespace ScheduleOne.GameTime
{
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int ElapsedDays;
        /// <summary>The in-game clock as HHMM, e.g. 1330.</summary>
        public int CurrentTime = 700;
    }
}

namespace ScheduleOne.ItemFramework
{
    public class ItemInstance { public Sprite Icon; }
}

namespace ScheduleOne.EntityFramework
{
    public class BuildableItem : NetworkBehaviour
    {
        public ScheduleOne.ItemFramework.ItemInstance ItemInstance;
    }
}

namespace ScheduleOne.NPCs
{
    public class NPC : NetworkBehaviour { }
}

namespace ScheduleOne.Management
{
    public class ConfigField { }

    public class NPCField : ConfigField
    {
        public ScheduleOne.NPCs.NPC SelectedNPC { get; private set; }
        public void SetNPC(ScheduleOne.NPCs.NPC npc, bool network) => SelectedNPC = npc;
    }

    public class NumberField : ConfigField
    {
        public float Value { get; private set; }
        public void SetValue(float value, bool network) => Value = value;
    }

    public class ObjectField : ConfigField
    {
        public BuildableItem SelectedObject { get; private set; }
        public void SetObject(BuildableItem obj, bool network) => SelectedObject = obj;
    }

    public class ObjectListField : ConfigField
    {
        public List<BuildableItem> SelectedObjects = new List<BuildableItem>();
        public void SetList(List<BuildableItem> list, bool network) => SelectedObjects = list;
    }

    public class EntityConfiguration
    {
        public ConfigurationReplicator Replicator { get; }
        public List<ConfigField> Fields = new List<ConfigField>();
        public EntityConfiguration(ConfigurationReplicator replicator, object configurable, object entity) { Replicator = replicator; }
    }

    public class ChemistConfiguration : EntityConfiguration
    {
        public ObjectListField Stations = new ObjectListField();
        public ChemistConfiguration(ConfigurationReplicator replicator) : base(replicator, null, null) { Fields.Add(Stations); }
    }

    /// <summary>Receives configuration field updates; the RPC logic methods set the field at the index.</summary>
    public class ConfigurationReplicator : NetworkBehaviour
    {
        public EntityConfiguration Configuration;

        public void RpcLogic___ReceiveNPCField_2801973956(int fieldIndex, NetworkObject npcObject) =>
            ((NPCField)Configuration.Fields[fieldIndex]).SetNPC(npcObject?.GetComponent<ScheduleOne.NPCs.NPC>(), false);
        public void RpcLogic___ReceiveNumberField_1293284375(int fieldIndex, float value) =>
            ((NumberField)Configuration.Fields[fieldIndex]).SetValue(value, false);
        public void RpcLogic___ReceiveObjectField_2801973956(int fieldIndex, NetworkObject obj) =>
            ((ObjectField)Configuration.Fields[fieldIndex]).SetObject(obj?.GetComponent<BuildableItem>(), false);
        public void RpcLogic___ReceiveObjectListField_690244341(int fieldIndex, List<NetworkObject> objects) =>
            ((ObjectListField)Configuration.Fields[fieldIndex]).SetList(objects.Select(o => o.GetComponent<BuildableItem>()).ToList(), false);
    }
}

namespace ScheduleOne.Trash
{
    public class TrashItem : NetworkBehaviour
    {
        public int Ticks { get; private set; }
        /// <summary>The game's tick reads the local player's position.</summary>
        public void OnTick()
        {
            Vector3 unused = PlayerSingleton<PlayerMovement>.Instance.transform.position;
            Ticks++;
        }
        public void DestroyTrash() => Destroy(gameObject);
    }
}

namespace ScheduleOne.Equipping
{
    public class EquippedItemHandler : MonoBehaviour { }
}

namespace ScheduleOne.Equipping.Framework
{
    public class NetworkedEquipper : NetworkBehaviour
    {
        public ScheduleOne.Equipping.EquippedItemHandler Equipped { get; private set; }
        public void RpcLogic___Unequip_Client_3643459082(ScheduleOne.Equipping.EquippedItemHandler handler)
        {
            Destroy(handler.gameObject);
            Equipped = null;
        }
        public void RpcLogic___AddNetworkedEquippedItem_Server_2166136261(ScheduleOne.Equipping.EquippedItemHandler handler, string itemId) =>
            Equipped = handler.gameObject.activeSelf ? handler : null;
    }
}
