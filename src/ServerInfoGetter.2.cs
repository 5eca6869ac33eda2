/*
 * Fetches one server's record as JSON from the base URL's /api/server/ path and deserializes it
 * into ServerData; a failed request or a non-success status yields null.
 */
using System;
using System.Net.Http.Headers;
using UnityEngine;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;

namespace ScheduleDedicatedServerClientMod.Repeat2
{
    public class ServerInfoGetter
    {
        private readonly HttpClient _httpClient;
        private readonly string _serverUrl;

        public ServerInfoGetter(string baseUrl = "http://localhost:3000", string ip_port = "")
        {
            _httpClient = new HttpClient();
            // ip_port is appended without encoding, so "host:port" produces the request path
            // /api/server/host:port on the base URL.
            _serverUrl = baseUrl + "/api/server/" + ip_port;
        }

        public async Task<ServerData> GetServer()
        {
            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync(_serverUrl);

                if (response.IsSuccessStatusCode)
                {
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<ServerData>(jsonResponse);
                }
                else
                {
                    // Non-success status codes return null without logging, while exceptions are
                    // logged.
                    return null;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Exception when fetching servers: {ex.Message}");
                return null;
            }
        }
    }
}
