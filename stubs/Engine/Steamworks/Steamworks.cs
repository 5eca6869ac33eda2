// Stand-in of Steamworks.NET and of the game's SteamManager: a local Steam ID, an auth ticket made
// from it, lobbies with IDs, and JoinLobby that reports what it was asked. It signs nobody in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public override string ToString() => m_SteamID.ToString();
    }

    public struct HAuthTicket { public uint m_HAuthTicket; public HAuthTicket(uint v) { m_HAuthTicket = v; } }

    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2, k_ELobbyTypeInvisible = 3 }
    public enum EFriendRelationship { k_EFriendRelationshipNone = 0, k_EFriendRelationshipFriend = 3 }
    public enum ESteamNetworkingIdentityType { k_ESteamNetworkingIdentityType_Invalid = 0, k_ESteamNetworkingIdentityType_SteamID = 16 }

    public struct SteamNetworkingIdentity
    {
        public ESteamNetworkingIdentityType m_eType;
        ulong steamID;
        public void SetSteamID(CSteamID id) { steamID = id.m_SteamID; m_eType = ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID; }
        public CSteamID GetSteamID() => new CSteamID(steamID);
    }

    public static class SteamAPI
    {
        public static bool Init() => true;
    }

    public static class SteamUser
    {
        /// <summary>The local user: the id given by the SDS_STEAM_ID environment variable, else one made from the machine and process.</summary>
        public static CSteamID LocalId = new CSteamID(ulong.TryParse(Environment.GetEnvironmentVariable("SDS_STEAM_ID"), out ulong id)
            ? id : 76561190000000000UL + (uint)(Environment.MachineName + System.Diagnostics.Process.GetCurrentProcess().Id).GetHashCode() % 1000000UL);
        static uint nextTicket = 1;

        public static CSteamID GetSteamID() => LocalId;

        /// <summary>The ticket: "STKT", the ticket handle, the owner's Steam ID, the identity it is for, and the time it was made.</summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            var ticket = new List<byte>(new byte[] { (byte)'S', (byte)'T', (byte)'K', (byte)'T' });
            uint handle = nextTicket++;
            ticket.AddRange(BitConverter.GetBytes(handle));
            ticket.AddRange(BitConverter.GetBytes(LocalId.m_SteamID));
            ticket.AddRange(BitConverter.GetBytes(pSteamNetworkingIdentity.GetSteamID().m_SteamID));
            ticket.AddRange(BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            pcbTicket = (uint)Math.Min(ticket.Count, cbMaxTicket);
            ticket.CopyTo(0, pTicket, 0, (int)pcbTicket);
            return new HAuthTicket(handle);
        }
    }

    public static class SteamFriends
    {
        public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend) =>
            steamIDFriend == SteamUser.LocalId ? EFriendRelationship.k_EFriendRelationshipFriend : EFriendRelationship.k_EFriendRelationshipNone;
        public static string GetPersonaName() => Environment.GetEnvironmentVariable("SDS_PLAYER_NAME") ?? Environment.UserName;
    }

    public static class SteamMatchmaking
    {
        sealed class LobbyInfo { public ELobbyType type; public int maxMembers; public List<CSteamID> members = new List<CSteamID>(); }
        static readonly Dictionary<ulong, LobbyInfo> lobbies = new Dictionary<ulong, LobbyInfo>();
        static ulong nextLobby = 109775240000000001UL;

        /// <summary>Makes a lobby owned by the local user; the stand-in gives its id back at once.</summary>
        public static CSteamID CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            var id = new CSteamID(nextLobby++);
            lobbies[id.m_SteamID] = new LobbyInfo { type = eLobbyType, maxMembers = cMaxMembers, members = { SteamUser.LocalId } };
            Application.Print($"[Steam] CreateLobby {eLobbyType} max {cMaxMembers} -> {id}");
            return id;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => lobbies.TryGetValue(steamIDLobby.m_SteamID, out LobbyInfo l) ? l.members.Count : 0;

        /// <summary>Nobody can be reached through Steam here: the request is reported and goes no further.</summary>
        public static void JoinLobby(CSteamID steamIDLobby) => Application.Print("[Steam] JoinLobby " + steamIDLobby);
    }
}

/// <summary>Stand-in of the game's SteamManager.</summary>
public class SteamManager : MonoBehaviour
{
    public static SteamManager s_instance;
    public static bool s_EverInitialized;
    public static Action OnSteamInitialized;
    public bool m_bInitialized;
    public static bool Initialized => s_instance != null && s_instance.m_bInitialized;

    protected virtual void Awake() { s_instance = this; m_bInitialized = Steamworks.SteamAPI.Init(); s_EverInitialized = m_bInitialized; }
    public virtual void OnEnable() { if (s_instance == null) s_instance = this; }
}
