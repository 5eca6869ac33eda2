// Stand-in of the game's own part of a network session, in its plainest form: the server has each
// client load the Main scene, spawns its player for everyone, and answers its player-data and save
// requests; each client spawns the players it is told of. Used by a hosting game and by the
// dedicated-server stand-in.
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ScheduleOne.Networking
{
    public static class GameNetwork
    {
        const byte Welcome = 10, LoadScene = 11, Ready = 12, Spawn = 13, Despawn = 14, DataRequest = 15, Data = 16, SaveRequest = 17, Saved = 18;

        public sealed class ServerPlayer { public int ObjectId; public string Code; public string Name; }

        /// <summary>The server's players by connection.</summary>
        public static readonly Dictionary<NetworkConnection, ServerPlayer> ServerPlayers = new Dictionary<NetworkConnection, ServerPlayer>();
        static readonly Dictionary<string, Vector3> savedPositions = new Dictionary<string, Vector3>();
        static int nextObjectId = 100, localClientId;
        static NetworkManager nm;

        static Writer Message(byte kind)
        {
            var w = new Writer();
            w.WriteByte(kind);
            return w;
        }

        static void WriteVector(Writer w, Vector3 v) { w.WriteSingle(v.x); w.WriteSingle(v.y); w.WriteSingle(v.z); }
        static Vector3 ReadVector(Reader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        public static void Install(NetworkManager networkManager)
        {
            nm = networkManager;
            PlayerNetwork.RequestSave = player =>
            {
                Writer w = Message(SaveRequest);
                WriteVector(w, player.transform.position);
                nm.SendToServer(w);
            };

            nm.OnRemoteConnected += conn =>
            {
                Writer w = Message(Welcome);
                w.WriteInt32(conn.ClientId);
                nm.SendToClient(conn, w);
                w = Message(LoadScene);
                w.WriteString("Main");
                nm.SendToClient(conn, w);
            };
            nm.OnRemoteDisconnected += conn =>
            {
                if (!ServerPlayers.TryGetValue(conn, out ServerPlayer gone)) return;
                ServerPlayers.Remove(conn);
                foreach (NetworkConnection other in ServerPlayers.Keys)
                {
                    Writer w = Message(Despawn);
                    w.WriteInt32(gone.ObjectId);
                    nm.SendToClient(other, w);
                }
            };
            nm.ServerHandlers[Ready] = (conn, r) =>
            {
                var player = new ServerPlayer { ObjectId = nextObjectId++, Code = r.ReadString(), Name = r.ReadString() };
                foreach (var pair in ServerPlayers) nm.SendToClient(conn, SpawnMessage(pair.Key, pair.Value));
                ServerPlayers[conn] = player;
                foreach (NetworkConnection each in ServerPlayers.Keys) nm.SendToClient(each, SpawnMessage(conn, player));
            };
            nm.ServerHandlers[DataRequest] = (conn, r) =>
            {
                Writer w = Message(Data);
                WriteVector(w, ServerPlayers.TryGetValue(conn, out ServerPlayer p) && savedPositions.TryGetValue(p.Code, out Vector3 at) ? at : Vector3.zero);
                nm.SendToClient(conn, w);
            };
            nm.ServerHandlers[SaveRequest] = (conn, r) =>
            {
                Vector3 at = ReadVector(r);
                if (ServerPlayers.TryGetValue(conn, out ServerPlayer p)) savedPositions[p.Code] = at;
                nm.SendToClient(conn, Message(Saved));
            };

            nm.ClientHandlers[Welcome] = r => localClientId = r.ReadInt32();
            nm.ClientHandlers[LoadScene] = r =>
            {
                string scene = r.ReadString();
                if (SceneManager.GetActiveScene().name != scene) SceneManager.LoadScene(scene);
                Writer w = Message(Ready);
                w.WriteString(Steamworks.SteamUser.GetSteamID().ToString());
                w.WriteString(Steamworks.SteamFriends.GetPersonaName());
                nm.SendToServer(w);
            };
            nm.ClientHandlers[Spawn] = r => SpawnPlayer(r.ReadInt32(), r.ReadInt32(), r.ReadString(), r.ReadString());
            nm.ClientHandlers[Despawn] = r =>
            {
                if (nm.ClientManager.Objects.Spawned.TryGetValue(r.ReadInt32(), out NetworkObject obj)) DespawnPlayer(obj);
            };
            nm.ClientHandlers[Data] = r =>
            {
                if (!Player.Local) return;
                Player.Local.transform.position = ReadVector(r);
                Player.Local.playerDataRetrieveReturned = true;
            };
            nm.ClientHandlers[Saved] = r => { if (Player.Local) Player.Local.playerSaveRequestReturned = true; };
            nm.OnClientState += state =>
            {
                if (state != LocalConnectionState.Stopped) return;
                foreach (NetworkObject obj in nm.ClientManager.Objects.Spawned.Values.ToList()) DespawnPlayer(obj);
            };
        }

        static Writer SpawnMessage(NetworkConnection owner, ServerPlayer player)
        {
            Writer w = Message(Spawn);
            w.WriteInt32(player.ObjectId);
            w.WriteInt32(owner.ClientId);
            w.WriteString(player.Code);
            w.WriteString(player.Name);
            return w;
        }

        static void SpawnPlayer(int objectId, int ownerId, string code, string name)
        {
            bool local = ownerId == localClientId;
            var go = new GameObject("Player (" + name + ")");
            new GameObject("mixamorig:HeadTop_End").transform.SetParent(go.transform, false);
            go.transform.Find("mixamorig:HeadTop_End").localPosition = new Vector3(0, 1.8f, 0);
            NetworkObject obj = go.AddComponent<NetworkObject>();
            obj.ObjectId = objectId;
            obj.Owner = nm.IsServer && nm.ServerManager.Clients.TryGetValue(ownerId, out NetworkConnection conn) ? conn : new NetworkConnection(ownerId);
            Player player = go.AddComponent<Player>();
            player.PlayerCode = code;
            player.PlayerName = name;
            player.IsLocalPlayer = local;
            player.Connection = obj.Owner;
            nm.ClientManager.Objects.Spawned[objectId] = obj;
            if (local)
            {
                go.AddComponent<PlayerCamera>();
                go.AddComponent<PlayerMovement>();
                go.AddComponent<PlayerInventory>();
            }
            // FishNet calls OnStartClient itself when an object spawns on a client. Here it is
            // called directly, just as DespawnPlayer calls OnStopClient directly, so
            // Player.PlayerList and Player.Local change only through these two paths and Player's
            // OnDestroy.
            player.OnStartClient();
            Application.Print("[Game] " + name + " spawned" + (local ? " (local player)" : ""));
            if (local) nm.SendToServer(Message(DataRequest));
        }

        static void DespawnPlayer(NetworkObject obj)
        {
            nm.ClientManager.Objects.Spawned.Remove(obj.ObjectId);
            if (!obj) return;
            Player player = obj.GetComponent<Player>();
            player.OnStopClient();
            Application.Print("[Game] " + player.PlayerName + " despawned");
            Object.Destroy(obj.gameObject);
        }
    }
}
