/*
 * Fetches information about one server over HTTP. The constructor fixes the request URL once, and
 * GetServer sends a GET to it and deserializes the body into ServerData. A non-success status or
 * any exception gives null instead, and exceptions are also logged.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod
{
    public class ServerInfoGetter
    {
        private readonly HttpClient _httpClient;
        private readonly string _serverUrl;

        public ServerInfoGetter(string baseUrl = "http://localhost:3000", string ip_port = "")
        {
            _httpClient = new HttpClient();
            // The ip_port is appended as the last path segment; an empty ip_port leaves the URL
            // ending in "/api/server/".
            _serverUrl = $"{baseUrl}/api/server/{ip_port}";
        }

        public async Task<ServerData> GetServer()
        {
            try
            {
                var response = await _httpClient.GetAsync(_serverUrl);
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<ServerData>(jsonResponse);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Exception when fetching servers: " + e.Message);
                return null;
            }
        }
    }
}
