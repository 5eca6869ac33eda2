// Stand-in of FishNet's transport base and of Multipass (server on every transport, client on one);
// Tugboat and FishySteamworks are in Tugboat.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }
    public enum LocalConnectionState { Stopped, Starting, Started, Stopping }
    public enum IPAddressType { IPv4, IPv6 }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public abstract class Transport : MonoBehaviour
    {
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        protected int Index { get; private set; }
        protected NetworkManager NetworkManager { get; private set; }

        public virtual void Initialize(NetworkManager networkManager, int transportIndex)
        {
            NetworkManager = networkManager;
            Index = transportIndex;
        }

        protected void RaiseClientState(LocalConnectionState state)
        {
            ClientState = state;
            NetworkManager?.ClientStateChanged(state);
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state, Index));
        }

        public LocalConnectionState ClientState { get; private set; }
        /// <summary>
        /// The server argument is ignored and the client state is always returned, unlike FishNet,
        /// where true gives the server's state.
        /// </summary>
        public virtual LocalConnectionState GetConnectionState(bool server) => ClientState;
        public virtual void SetClientAddress(string address) { }
        public virtual void SetServerBindAddress(string address, IPAddressType addressType) { }
        public virtual void SetPort(ushort port) { }
        public abstract bool StartConnection(bool server);
        public abstract bool StopConnection(bool server);
        internal abstract void SendToServer(byte[] frame);
        internal abstract void SendToClient(NetworkConnection conn, byte[] frame);
    }
}

namespace FishNet.Transporting.Multipass
{
    public class Multipass : Transport
    {
        [SerializeField] private List<Transport> _transports = new List<Transport>();
        private Transport _clientTransport;

        public Transport ClientTransport => _clientTransport;

        public override void Initialize(NetworkManager networkManager, int transportIndex)
        {
            base.Initialize(networkManager, transportIndex);
            for (int i = 0; i < _transports.Count; i++) _transports[i].Initialize(networkManager, i);
            if (_clientTransport == null && _transports.Count > 0) _clientTransport = _transports[0];
        }

        public void SetClientTransport(int index) => _clientTransport = _transports[index];
        public void SetClientTransport<T>() where T : Transport => _clientTransport = _transports.OfType<T>().FirstOrDefault();
        public T GetTransport<T>() where T : Transport => _transports.OfType<T>().FirstOrDefault();

        /// <summary>The client starts on the client transport; the server on every transport.</summary>
        public override bool StartConnection(bool server) =>
            server ? _transports.Select(t => t.StartConnection(true)).ToList().Any(x => x) : _clientTransport != null && _clientTransport.StartConnection(false);
        public override bool StopConnection(bool server) =>
            server ? _transports.Select(t => t.StopConnection(true)).ToList().Any(x => x) : _clientTransport != null && _clientTransport.StopConnection(false);
        public override LocalConnectionState GetConnectionState(bool server) => _clientTransport?.GetConnectionState(server) ?? LocalConnectionState.Stopped;

        internal override void SendToServer(byte[] frame) => _clientTransport?.SendToServer(frame);
        internal override void SendToClient(NetworkConnection conn, byte[] frame)
        {
            foreach (Transport t in _transports) t.SendToClient(conn, frame);
        }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
