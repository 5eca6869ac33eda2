/*
 * Extension methods that find a Player by network connection or by PlayerCode, either in a given
 * sequence or in Player.PlayerList.
 */
using ScheduleOne.PlayerScripts;
using FishNet.Connection;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleDedicatedServerClientMod
{
    public static class PlayerExtensions
    {
        
    /// <summary>
    /// A null sequence or connection gives null; otherwise it returns the first non-null player
    /// whose Connection equals conn.
    /// </summary>
    public static Player GetPlayer(this IEnumerable<Player> players, NetworkConnection conn)
    {
        if (players == null || conn == null)
        {
            return null;
        }

        return players.FirstOrDefault(p => p != null && p.Connection == conn);
    }

    
    /// <summary>
    /// A null or empty id gives null; otherwise it matches PlayerCode exactly.
    /// </summary>
    public static Player GetPlayer(this IEnumerable<Player> players, string steamid)
    {
        if (players == null || string.IsNullOrEmpty(steamid))
        {
            return null;
        }

        return players.FirstOrDefault(p => p != null && p.PlayerCode == steamid);
    }
    
    /// <summary>
    /// The player instance is ignored; the search always runs over Player.PlayerList.
    /// </summary>
    public static Player GetPlayer(this Player player, NetworkConnection conn)
    {
        return Player.PlayerList.GetPlayer(conn);
    }
    public static Player GetPlayer(this Player player, string steamid)
    {
        return Player.PlayerList.GetPlayer(steamid);
    }
    }
}
