// Stand-in of FishNet's Tugboat transport (here over TCP on this machine, one length-prefixed frame per
// message) and of FishySteamworks, the game's Steam transport (here only the host's own in-process
// client: nobody is reached through Steam).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Transporting.Tugboat
{
    public class Tugboat : Transport
    {
        string clientAddress = "localhost";
        string bindAddress = "0.0.0.0";
        ushort port = 7770;
        TcpClient client;
        TcpListener listener;
        readonly ConcurrentDictionary<NetworkConnection, TcpClient> remotes = new ConcurrentDictionary<NetworkConnection, TcpClient>();

        public ushort Port => port;
        public override void SetClientAddress(string address) => clientAddress = address;
        public override void SetServerBindAddress(string address, IPAddressType addressType) => bindAddress = address;
        public override void SetPort(ushort port) => this.port = port;

        public override bool StartConnection(bool server) => server ? StartServer() : StartClient();
        public override bool StopConnection(bool server)
        {
            if (server)
            {
                if (listener == null) return false;
                listener.Stop();
                listener = null;
                foreach (TcpClient c in remotes.Values) c.Close();
                return true;
            }
            if (client == null) return false;
            TcpClient closing = client;
            client = null;
            closing.Close();
            return true;
        }

        bool StartClient()
        {
            if (client != null) return false;
            var c = new TcpClient { NoDelay = true };
            client = c;
            RaiseClientState(LocalConnectionState.Starting);
            string host = clientAddress;
            int p = port;
            new Thread(() =>
            {
                try { c.Connect(host, p); }
                catch (Exception ex)
                {
                    EngineLoop.Post(() => { Debug.LogWarning("Tugboat: could not connect to " + host + ":" + p + ": " + ex.Message); ClientEnded(c); });
                    return;
                }
                EngineLoop.Post(() => { if (client == c) RaiseClientState(LocalConnectionState.Started); });
                Frames.Read(c, frame => EngineLoop.Post(() => { if (client == c || ClientState == LocalConnectionState.Started) NetworkManager?.ClientReceived(frame); }));
                EngineLoop.Post(() => ClientEnded(c));
            }) { IsBackground = true }.Start();
            return true;
        }

        void ClientEnded(TcpClient c)
        {
            if (client == c) client = null;
            c.Close();
            if (ClientState == LocalConnectionState.Stopped) return;
            RaiseClientState(LocalConnectionState.Stopping);
            RaiseClientState(LocalConnectionState.Stopped);
        }

        bool StartServer()
        {
            if (listener != null) return false;
            // Every interface is bound, whatever SetServerBindAddress set, unlike Tugboat, which
            // uses the bind address it is given.
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            // The port is read back after Start, so a port of 0 becomes the one the system
            // assigned, and Port then reports that number.
            port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            TcpListener l = listener;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = l.AcceptTcpClient(); } catch (Exception) { return; }
                    c.NoDelay = true;
                    var conn = new NetworkConnection(NetworkConnection.NextId());
                    remotes[conn] = c;
                    EngineLoop.Post(() => NetworkManager?.RemoteConnected(conn));
                    new Thread(() =>
                    {
                        Frames.Read(c, frame => EngineLoop.Post(() => NetworkManager?.ServerReceived(conn, frame)));
                        remotes.TryRemove(conn, out _);
                        c.Close();
                        EngineLoop.Post(() => NetworkManager?.RemoteDisconnected(conn));
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        internal override void SendToServer(byte[] frame)
        {
            TcpClient c = client;
            if (c != null && ClientState == LocalConnectionState.Started) Frames.Write(c, frame);
        }

        internal override void SendToClient(NetworkConnection conn, byte[] frame)
        {
            if (remotes.TryGetValue(conn, out TcpClient c)) Frames.Write(c, frame);
        }

        /// <summary>Closes a remote client's connection on the server side.</summary>
        public void Kick(NetworkConnection conn)
        {
            if (remotes.TryGetValue(conn, out TcpClient c)) { c.Client.Shutdown(SocketShutdown.Both); c.Close(); }
        }
    }

    /// <summary>One frame per message: a 4-byte length, then the message.</summary>
    internal static class Frames
    {
        /// <summary>
        /// Every frame goes over one TCP stream, so Channel.Unreliable gets the same ordered,
        /// reliable delivery here, unlike Tugboat, which sends unreliable traffic unreliably.
        /// </summary>
        public static void Write(TcpClient c, byte[] frame)
        {
            try
            {
                lock (c)
                {
                    NetworkStream s = c.GetStream();
                    s.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                    s.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception) { }
        }

        public static void Read(TcpClient c, Action<byte[]> onFrame)
        {
            try
            {
                NetworkStream s = c.GetStream();
                var header = new byte[4];
                while (ReadExactly(s, header))
                {
                    // A declared length is trusted as it stands; a negative length throws, and the
                    // catch below ends the read loop quietly.
                    var frame = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadExactly(s, frame)) break;
                    onFrame(frame);
                }
            }
            catch (Exception) { }
        }

        static bool ReadExactly(Stream s, byte[] buffer)
        {
            int got = 0;
            while (got < buffer.Length)
            {
                int n = s.Read(buffer, got, buffer.Length - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }
    }
}

namespace FishySteamworks
{
    public class FishySteamworks : Transport
    {
        bool serverStarted;
        NetworkConnection local;

        public override bool StartConnection(bool server)
        {
            if (server) { if (serverStarted) return false; serverStarted = true; return true; }
            if (local != null) return false;
            RaiseClientState(LocalConnectionState.Starting);
            if (!serverStarted)
            {
                Debug.LogWarning("FishySteamworks: no Steam connection can be made here.");
                RaiseClientState(LocalConnectionState.Stopping);
                RaiseClientState(LocalConnectionState.Stopped);
                return false;
            }
            local = new NetworkConnection(NetworkConnection.NextId()) { IsLocalClient = true };
            RaiseClientState(LocalConnectionState.Started);
            NetworkConnection conn = local;
            EngineLoop.Post(() => NetworkManager?.RemoteConnected(conn));
            return true;
        }

        public override bool StopConnection(bool server)
        {
            if (server)
            {
                if (!serverStarted) return false;
                StopConnection(false);
                serverStarted = false;
                return true;
            }
            if (local == null) return false;
            NetworkConnection conn = local;
            local = null;
            RaiseClientState(LocalConnectionState.Stopping);
            NetworkManager?.RemoteDisconnected(conn);
            RaiseClientState(LocalConnectionState.Stopped);
            return true;
        }

        internal override void SendToServer(byte[] frame)
        {
            NetworkConnection conn = local;
            if (conn != null) EngineLoop.Post(() => NetworkManager?.ServerReceived(conn, frame));
        }

        internal override void SendToClient(NetworkConnection conn, byte[] frame)
        {
            if (conn == local && conn != null) EngineLoop.Post(() => { if (local == conn) NetworkManager?.ClientReceived(frame); });
        }
    }
}
