using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using ScheduleOne.Networking;
using ScheduleOne.PlayerScripts;
using Steamworks;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod
{
    public static class SteamHost
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public class Heartbeat
        {
            public string steamid;
            public string servername;
            public int players;
            public int maxplayers;
            public int days;
            public int time;
        }

        /// <summary>
        /// Tells the server list about the game this host runs: its lobby's Steam ID, its name,
        /// the player counts, the day and the time. Others then see it as a steam entry and join
        /// it by lobby ID. A failure is logged and the next heartbeat tries again.
        /// </summary>
        public static async void DoHeartbeat()
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                TimeManager timeManager = NetworkSingleton<TimeManager>.Instance;
                var heartbeat = new Heartbeat
                {
                    steamid = lobby.LobbyID.ToString(),
                    servername = SteamFriends.GetPersonaName() + "'s game",
                    players = Player.PlayerList.Count,
                    maxplayers = lobby.Players.Length,
                    days = timeManager != null ? timeManager.ElapsedDays : 0,
                    time = timeManager != null ? timeManager.CurrentTime : 0
                };
                var content = new StringContent(JsonConvert.SerializeObject(heartbeat), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(DalviraServerMenu.SERVER_URL + "/api/heartbeat", content);
                if (!response.IsSuccessStatusCode)
                    Debug.LogWarning("Server list heartbeat refused: " + (int)response.StatusCode);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Server list heartbeat failed: " + e.Message);
            }
        }
    }
}
