// Stand-in of the FishNet networking library: managers, connections, network objects and behaviours,
// custom RPCs by id, the pooled reader and writer (the transports are in Transports.cs and Tugboat.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        static NetworkManager _networkManager;
        public static NetworkManager NetworkManager => _networkManager ? _networkManager : (_networkManager = UnityEngine.Object.FindObjectOfType<NetworkManager>(true));
        public static TransportManager TransportManager => NetworkManager?.TransportManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public static bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public static bool IsHost => NetworkManager != null && NetworkManager.IsHost;
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public TransportManager TransportManager => GetComponent<TransportManager>();
        public ClientManager ClientManager => GetComponent<ClientManager>();
        public ServerManager ServerManager => GetComponent<ServerManager>();
        public bool IsServer => ServerManager != null && ServerManager.Started;
        public bool IsClient => ClientManager != null && ClientManager.Started;
        public bool IsHost => IsServer && IsClient;

        /// <summary>The game's own messages by kind, as the game's code registers them (RPCs are handled here).</summary>
        public readonly Dictionary<byte, Action<Reader>> ClientHandlers = new Dictionary<byte, Action<Reader>>();
        /// <summary>
        /// ServerRpc frames are handled above, so only the game's own message kinds reach these
        /// handlers.
        /// </summary>
        public readonly Dictionary<byte, Action<NetworkConnection, Reader>> ServerHandlers = new Dictionary<byte, Action<NetworkConnection, Reader>>();
        public event Action<NetworkConnection> OnRemoteConnected;
        public event Action<NetworkConnection> OnRemoteDisconnected;
        public event Action<LocalConnectionState> OnClientState;

        internal void ClientStateChanged(LocalConnectionState state)
        {
            ClientManager.Started = state == LocalConnectionState.Started;
            OnClientState?.Invoke(state);
        }

        internal void ClientReceived(byte[] frame)
        {
            var reader = new PooledReader(frame);
            byte kind = reader.ReadByte();
            if (kind == NetworkMessages.TargetRpc)
            {
                var (target, hash, payload) = NetworkMessages.ReadRpc(reader);
                target?.InvokeTargetRpc(hash, payload);
            }
            else if (ClientHandlers.TryGetValue(kind, out Action<Reader> handler)) handler(reader);
        }

        internal void ServerReceived(NetworkConnection conn, byte[] frame)
        {
            if (!IsServer) return;
            var reader = new PooledReader(frame);
            byte kind = reader.ReadByte();
            if (kind == NetworkMessages.ServerRpc)
            {
                var (target, hash, payload) = NetworkMessages.ReadRpc(reader);
                target?.InvokeServerRpc(hash, payload, conn);
            }
            else if (ServerHandlers.TryGetValue(kind, out Action<NetworkConnection, Reader> handler)) handler(conn, reader);
        }

        internal void RemoteConnected(NetworkConnection conn)
        {
            if (!IsServer) return;
            ServerManager.Clients[conn.ClientId] = conn;
            OnRemoteConnected?.Invoke(conn);
        }

        internal void RemoteDisconnected(NetworkConnection conn)
        {
            if (ServerManager.Clients.Remove(conn.ClientId)) OnRemoteDisconnected?.Invoke(conn);
        }

        /// <summary>Sends one of the game's messages to a client.</summary>
        public void SendToClient(NetworkConnection conn, Writer message) => TransportManager.Transport.SendToClient(conn, message.GetBuffer());
        /// <summary>Sends one of the game's messages to the server.</summary>
        public void SendToServer(Writer message) => TransportManager.Transport.SendToServer(message.GetBuffer());
    }
}

namespace FishNet.Managing.Transporting
{
    public class TransportManager : MonoBehaviour
    {
        public Transport Transport;
    }
}

namespace FishNet.Managing.Object
{
    public class ManagedObjects
    {
        public Dictionary<int, FishNet.Object.NetworkObject> Spawned { get; } = new Dictionary<int, FishNet.Object.NetworkObject>();
    }
    public class ClientObjects : ManagedObjects { }
    public class ServerObjects : ManagedObjects { }
}

namespace FishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        public FishNet.Managing.Object.ClientObjects Objects { get; } = new FishNet.Managing.Object.ClientObjects();
        public bool Started { get; internal set; }
        public NetworkConnection Connection { get; internal set; }
        Transport Transport => GetComponent<NetworkManager>().TransportManager.Transport;

        public bool StartConnection() => Transport.StartConnection(false);
        public bool StopConnection() => Transport.StopConnection(false);
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        public FishNet.Managing.Object.ServerObjects Objects { get; } = new FishNet.Managing.Object.ServerObjects();
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public bool Started { get; internal set; }
        Transport Transport => GetComponent<NetworkManager>().TransportManager.Transport;

        public bool StartConnection() => Started = Transport.StartConnection(true) || Started;
        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started) return false;
            // No disconnect message is sent, whatever sendDisconnectMessage says, unlike FishNet,
            // which sends one to clients when it is true.
            Transport.StopConnection(true);
            Started = false;
            foreach (NetworkConnection conn in Clients.Values.ToList()) GetComponent<NetworkManager>().RemoteDisconnected(conn);
            return true;
        }
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        static int nextId;
        internal static int NextId() => System.Threading.Interlocked.Increment(ref nextId);
        public int ClientId { get; }
        public bool IsLocalClient { get; internal set; }
        public NetworkConnection(int clientId) { ClientId = clientId; }
        public override string ToString() => "Id [" + ClientId + "]";
    }
}

namespace FishNet.Object
{
    public enum DataOrderType { Default, Last }

    public class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; internal set; }
        public NetworkConnection Owner { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        readonly Dictionary<uint, ClientRpcDelegate> targetRpcs = new Dictionary<uint, ClientRpcDelegate>();
        readonly Dictionary<uint, ServerRpcDelegate> serverRpcs = new Dictionary<uint, ServerRpcDelegate>();


        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        public void RegisterTargetRpc(uint hash, ClientRpcDelegate del) => targetRpcs[hash] = del;
        public void RegisterServerRpc(uint hash, ServerRpcDelegate del) => serverRpcs[hash] = del;

        /// <summary>Sends a target RPC to one client connection.</summary>
        public void SendTargetRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType, NetworkConnection target, bool excludeServer = false, bool validateTarget = true)
        {
            // A null target is dropped without error, and the channel, order type, excludeServer
            // and validateTarget are all ignored in this stub, unlike FishNet, which sends on the
            // given channel.
            if (target == null) return;
            Transport t = InstanceFinder.TransportManager?.Transport;
            t?.SendToClient(target, NetworkMessages.Rpc(NetworkMessages.TargetRpc, GetType().FullName, hash, methodWriter.GetBuffer()));
        }

        /// <summary>Sends a server RPC from this client to the server.</summary>
        public void SendServerRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType)
        {
            // The channel and order type are ignored here, so every call goes out as the same
            // single frame, unlike FishNet, which sends on the channel it is given.
            Transport t = InstanceFinder.TransportManager?.Transport;
            if (t == null || !InstanceFinder.IsClient) throw new InvalidOperationException("Cannot send a ServerRpc: the client is not active.");
            t.SendToServer(NetworkMessages.Rpc(NetworkMessages.ServerRpc, GetType().FullName, hash, methodWriter.GetBuffer()));
        }

        internal bool InvokeTargetRpc(uint hash, byte[] data)
        {
            if (!targetRpcs.TryGetValue(hash, out ClientRpcDelegate del)) return false;
            // The delegate is always handed Channel.Reliable, whatever channel the sender named;
            // FishNet passes the channel the RPC arrived on, and InvokeServerRpc below does the
            // same as this method.
            del(new PooledReader(data), Channel.Reliable);
            return true;
        }

        internal bool InvokeServerRpc(uint hash, byte[] data, NetworkConnection conn)
        {
            if (!serverRpcs.TryGetValue(hash, out ServerRpcDelegate del)) return false;
            del(new PooledReader(data), Channel.Reliable, conn);
            return true;
        }
    }

    /// <summary>The stand-in's own message format on the wire: a kind byte, then its fields. An RPC names the behaviour's type.</summary>
    public static class NetworkMessages
    {
        public const byte TargetRpc = 1, ServerRpc = 2;
        public static byte[] Rpc(byte kind, string type, uint hash, byte[] payload)
        {
            var w = new PooledWriter();
            w.WriteByte(kind);
            w.WriteString(type);
            w.WriteUInt32(hash);
            w.WriteBytesAndSize(payload);
            return w.GetBuffer();
        }

        /// <summary>Reads what Rpc wrote after the kind: the behaviour of the named type here, the hash and the payload.</summary>
        internal static (NetworkBehaviour target, uint hash, byte[] payload) ReadRpc(Reader r)
        {
            string type = r.ReadString();
            // The receiver is the first live behaviour whose type has the sent full name, so when
            // several instances of one type exist only one of them gets every RPC, unlike FishNet,
            // which addresses a specific spawned object and component.
            NetworkBehaviour target = UnityEngine.Object.FindObjectsOfType<NetworkBehaviour>().FirstOrDefault(b => b.GetType().FullName == type);
            return (target, r.ReadUInt32(), r.ReadBytesAndSize());
        }
    }
}

namespace FishNet.Object.Delegating
{
    public delegate void ClientRpcDelegate(PooledReader reader, Channel channel);
    public delegate void ServerRpcDelegate(PooledReader reader, Channel channel, NetworkConnection conn);
}

namespace FishNet.Serializing
{
    public class Writer
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public Writer() { writer = new BinaryWriter(stream, Encoding.UTF8); }
        public void WriteByte(byte v) => writer.Write(v);
        public void WriteInt32(int v) => writer.Write(v);
        public void WriteUInt32(uint v) => writer.Write(v);
        public void WriteSingle(float v) => writer.Write(v);
        /// <summary>A null string is written as length -1.</summary>
        public void WriteString(string v)
        {
            if (v == null) { writer.Write(-1); return; }
            byte[] b = Encoding.UTF8.GetBytes(v);
            writer.Write(b.Length);
            writer.Write(b);
        }
        public void WriteBytesAndSize(byte[] v) { writer.Write(v.Length); writer.Write(v); }
        public byte[] GetBuffer() { writer.Flush(); return stream.ToArray(); }
        public void Reset() { stream.SetLength(0); }
    }

    public class Reader
    {
        readonly BinaryReader reader;
        public Reader(byte[] data) { reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public string ReadString()
        {
            int n = reader.ReadInt32();
            return n < 0 ? null : Encoding.UTF8.GetString(reader.ReadBytes(n));
        }
        public byte[] ReadBytesAndSize() => reader.ReadBytes(reader.ReadInt32());
    }

    public class PooledWriter : Writer
    {
        /// <summary>Gives the writer back to the pool.</summary>
        public void Store() { Reset(); WriterPool.Return(this); }
    }

    public class PooledReader : Reader
    {
        public PooledReader(byte[] data) : base(data) { }
    }

    public static class WriterPool
    {
        static readonly Stack<PooledWriter> pool = new Stack<PooledWriter>();
        public static PooledWriter Retrieve() { lock (pool) return pool.Count > 0 ? pool.Pop() : new PooledWriter(); }
        internal static void Return(PooledWriter w) { lock (pool) pool.Push(w); }
    }
}
