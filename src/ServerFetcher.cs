/*
 * Fetches the server list as JSON over HTTP and turns each entry into a ServerData, whose
 * FormattedTime renders the in-game HHMM clock as a 12-hour string; callers get null instead of an
 * exception when the request or the parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod
{
    public class ServerData
    {
        public string ip;
        public string port;
        public string servername;
        public int players;
        public int maxplayers;
        public int days;
        /// <summary>
        /// The in-game clock as HHMM, e.g. 1330.
        /// </summary>
        public int time;
        public bool whitelisted;
        public string partnertext;
        public bool steam;
        public string steamid;

        /// <summary>
        /// The in-game clock as the game shows it: 1330 gives "1:30 PM", 0 gives "12:00 AM".
        /// </summary>
        [JsonIgnore]
        public string FormattedTime
        {
            get
            {
                // Hours wrap past 24 and minutes are taken as they are, so 2430 gives hours 0 and
                // "12:30 AM".
                int hours = time / 100 % 24;
                int minutes = time % 100;
                return $"{(hours % 12 == 0 ? 12 : hours % 12)}:{minutes:00} {(hours < 12 ? "AM" : "PM")}";
            }
        }
    }

    public class ServerFetcher
    {
        private readonly HttpClient _httpClient;
        private readonly string _serversUrl;

        public ServerFetcher(string baseUrl)
        {
            _httpClient = new HttpClient();
            // The base URL is joined as given, so one that ends in a slash yields a doubled slash
            // before "api".
            _serversUrl = $"{baseUrl}/api/servers";
        }

        /// <summary>
        /// Returns null on a non-success status and on any exception, like ServerInfoGetter.
        /// </summary>
        public async Task<List<ServerData>> GetServers()
        {
            try
            {
                var response = await _httpClient.GetAsync(_serversUrl);
                if (!response.IsSuccessStatusCode)
                    return null;
                var jsonResponse = await response.Content.ReadAsStringAsync();
                // The body must be a JSON array of server objects; a body of null yields null, and
                // any other shape throws into the catch below.
                return JsonConvert.DeserializeObject<List<ServerData>>(jsonResponse);
            }
            catch (Exception e)
            {
                Debug.LogError("Exception when fetching servers: " + e.Message);
                return null;
            }
        }
    }
}
