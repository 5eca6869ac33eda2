// Stand-in of FishNet's Tugboat transport and of FishySteamworks (the game's Steam transport).
using FishNet.Connection;
using FishNet.Transporting;

namespace FishNet.Transporting.Tugboat
{
    public class Tugboat : Transport
    {
        string clientAddress = "localhost";
        ushort port = 7770;
        public override void SetClientAddress(string address) => clientAddress = address;
        public override void SetPort(ushort port) => this.port = port;
        public override bool StartConnection(bool server) => false;
        public override bool StopConnection(bool server) => false;
        internal override void SendToServer(byte[] frame) { }
        internal override void SendToClient(NetworkConnection conn, byte[] frame) { }
    }
}

namespace FishySteamworks
{
    public class FishySteamworks : Transport
    {
        public override bool StartConnection(bool server) => false;
        public override bool StopConnection(bool server) => false;
        internal override void SendToServer(byte[] frame) { }
        internal override void SendToClient(NetworkConnection conn, byte[] frame) { }
    }
}
