/*
 * Keeps a list of visited servers as one JSON array in PlayerPrefs under a single key; each change
 * reads the whole list, edits it and writes it all back. Entries are matched by their ip_port
 * string and carry a last played time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod
{
    public static class ServerHistory
    {
        public static List<ServerHistoryEntry> GetHistory()
        {
            var history = new List<ServerHistoryEntry>();
            var historyJson = PlayerPrefs.GetString("SDS_ServerHistory", "[]"); // Get history or use an empty json array if not exists

            if (historyJson != null && historyJson != "")
            {
                try
                {
                    history = JsonConvert.DeserializeObject<List<ServerHistoryEntry>>(historyJson);
                }
                catch (Exception)
                {
                    // A stored value that fails to parse counts as an empty history; it stays
                    // stored until the next add or remove overwrites it.
                    return new List<ServerHistoryEntry>();
                }
            }

            return history;
        }

        public static void AddToHistory(string ip_port)
        {
            var history = GetHistory();

            // An address already present only has its time refreshed, so this method adds no
            // duplicate entries.
            var existingEntry = history.FirstOrDefault(x => x.ip_port == ip_port);
            if (existingEntry != null)
                existingEntry.lastPlayed = DateTime.Now;
            else
                history.Add(new ServerHistoryEntry { ip_port = ip_port, lastPlayed = DateTime.Now });

            var historyJson = JsonConvert.SerializeObject(history);
            PlayerPrefs.SetString("SDS_ServerHistory", historyJson);
        }
        
        public static void RemoveFromHistory(string ip_port)
        {
            var history = GetHistory();

            var existingEntry = history.FirstOrDefault(x => x.ip_port == ip_port);
            // Only the first matching entry is removed.
            if (existingEntry != null)
                history.Remove(existingEntry);

            var historyJson = JsonConvert.SerializeObject(history);
            PlayerPrefs.SetString("SDS_ServerHistory", historyJson);
        }
        
        public static void ClearHistory()
        {
            // An empty array is written instead of deleting the key, so GetHistory parses it to an
            // empty list.
            PlayerPrefs.SetString("SDS_ServerHistory", "[]");
        }
    }

    public class ServerHistoryEntry
    {
        public string ip_port;
        public DateTime lastPlayed;
    }
}
