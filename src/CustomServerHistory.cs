/*
 * Keeps a list of previously played servers in Unity PlayerPrefs as one JSON array under a single
 * key. Every change reads the whole list through GetHistory, edits it in memory and writes the
 * whole array back. Nothing is cached, so each call sees the last saved state. Entries are matched
 * by their exact ip_port string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod.Repeat2
{
    public static class ServerHistory
    {
        /// <summary>
        /// A missing key falls back to the "[]" default. JSON that fails to parse yields a fresh
        /// empty list instead of throwing, so callers can always edit the result.
        /// </summary>
        public static List<ServerHistoryEntry> GetHistory()
        {
            var history = new List<ServerHistoryEntry>();

            // Load JSON from PlayerPrefs
            string json = PlayerPrefs.GetString("SDS_ServerHistory", "[]");
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    history = JsonConvert.DeserializeObject<List<ServerHistoryEntry>>(json);
                }
                catch (Exception e)
                {
                    return new List<ServerHistoryEntry>();
                }
            }

            return history;
        }

        public static void AddToHistory(string ip_port)
        {
            var history = GetHistory();
            // Adding a server already in the list only refreshes its timestamp, so the same
            // ip_port never gets a second entry through this method.
            var existing = history.FirstOrDefault(x => x.ip_port == ip_port);
            if (existing != null)
            {
                existing.lastPlayed = DateTime.Now;
            }
            else
            {
                history.Add(new ServerHistoryEntry() { ip_port = ip_port, lastPlayed = DateTime.Now });
            }

            string json = JsonConvert.SerializeObject(history);
            PlayerPrefs.SetString("SDS_ServerHistory", json);
        }

        public static void RemoveFromHistory(string ip_port)
        {
            var history = GetHistory();
            // Only the first entry with that ip_port is removed. The list is written back even
            // when nothing matched.
            var existing = history.FirstOrDefault(x => x.ip_port == ip_port);
            if (existing != null)
            {
                history.Remove(existing);
            }

            string json = JsonConvert.SerializeObject(history);
            PlayerPrefs.SetString("SDS_ServerHistory", json);
        }
        public static void ClearHistory()
        {
            PlayerPrefs.SetString("SDS_ServerHistory", "[]");
        }
    }

    public class ServerHistoryEntry
    {
        public string ip_port;
        public DateTime lastPlayed;
    }
}
