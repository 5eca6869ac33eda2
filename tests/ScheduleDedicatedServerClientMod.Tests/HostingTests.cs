/*
 * Hosts a game the way the menu's Continue does and checks the mod's host-side behaviour end to
 * end: registering the lobby on a server list started locally from the web-services app, and chat
 * announcements when a second game process joins and then quits. Host starts hosting on the test's
 * free port and blocks until the save reports loaded. Dispose runs on the main thread: it stops
 * the client and server connections and clears the loaded flag, so the next test's Host waits for
 * a fresh load, and only then does the base teardown run.
 */
using FishNet;
using Microsoft.AspNetCore.Builder;
using ScheduleOne.DevUtilities;
using ScheduleOne.Networking;
using ScheduleOne.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WebServices;
using Xunit;

namespace ScheduleDedicatedServerClientMod.Tests
{
    /// <summary>This game hosting, as the game's Continue does, with the mod's host-side jobs.</summary>
    public class HostingTests : GameTest
    {
        /// <summary>
        /// Chosen once per test instance, so Host and the second process's direct-connect address
        /// always use the same port.
        /// </summary>
        readonly int port = StandIn.FreePort();

        void Host()
        {
            Game.GameBoot.Host((ushort)port);
            // Hosting finishes over later frames, so the test fails if the game has not reported
            // loaded before RunUntil's limit of 15 runs out.
            Assert.True(EngineLoop.RunUntil(() => LoadManager.Instance.IsGameLoaded, 15));
        }

        static Text ChatText => DalviraServerMenu.FindGOByName(Named("DalviraChat"), "Messages").GetComponentInChildren<Text>();

        public override void Dispose()
        {
            using (OnMainThread())
            {
                InstanceFinder.ClientManager.StopConnection();
                InstanceFinder.ServerManager.StopConnection(true);
                LoadManager.Instance.IsGameLoaded = false;
            }
            base.Dispose();
        }

        [Fact]
        public void RegisteredOnlineTheLobbyIsPublicAndTheListGetsHeartbeats()
        {
            using var main = OnMainThread();
            string serverUrl = DalviraServerMenu.SERVER_URL;
            string servers = Path.Combine(Dir, "servers.json");
            File.WriteAllText(servers, "[]");
            // Binding to port 0 lets the OS pick a free port, and web.Urls then reports the real
            // address, which is used as SERVER_URL. The servers file starts as an empty JSON
            // array, so the only entry the list can show comes from this host.
            WebApplication web = WebServicesApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--servers", servers });
            Task.Run(() => web.StartAsync()).Wait();
            try
            {
                DalviraServerMenu.SERVER_URL = web.Urls.First();
                // The register-online toggle is switched on before hosting; as the next asserts
                // show, this makes the lobby public with 999 slots.
                GameObject.Find("MainMenu").transform.Find("Continue/ServerlistToggle(Clone)").GetComponent<Toggle>().isOn = true;
                Host();
                Lobby lobby = Singleton<Lobby>.Instance;
                Assert.Contains($"[Steam] CreateLobby k_ELobbyTypePublic max 999 -> {lobby.LobbyID}", Printed);
                Assert.Equal(999, lobby.Players.Length);

                DalviraServerMenu.Instance.RefreshServerList();
                Transform entries = DalviraServerMenu.FindGOByName(Page("Servers"), "Content").transform;
                string name = Steamworks.SteamFriends.GetPersonaName() + "'s game (steam)";
                Assert.True(EngineLoop.RunUntil(() =>
                {
                    // The list can be fetched before the host's first heartbeat arrives, so it is
                    // refreshed again on each check until an entry named after the Steam persona
                    // appears.
                    if (entries.Find(name) == null) DalviraServerMenu.Instance.RefreshServerList();
                    return entries.Find(name) != null;
                }, 15));
                // "1/999" is the host as the only player in the 999-slot lobby.
                Assert.Equal("1/999", entries.Find(name).Find("Players").GetComponent<Text>().text);
            }
            finally
            {
                GameObject.Find("MainMenu")?.transform.Find("Continue/ServerlistToggle(Clone)").GetComponent<Toggle>().isOn = false;
                DalviraServerMenu.registerOnline = false;
                (Singleton<Lobby>.Instance.LobbyID, Singleton<Lobby>.Instance.Players) = (0, new Steamworks.CSteamID[4]);
                DalviraServerMenu.SERVER_URL = serverUrl;
                Task.Run(() => web.DisposeAsync().AsTask()).Wait();
            }
        }

        [Fact]
        public void HostAnnouncesPlayersJoiningAndLeaving()
        {
            using var main = OnMainThread();
            Host();

            string bobDir = Directory.CreateDirectory(Path.Combine(Dir, "bob")).FullName;
            using var bob = new StandIn("Game", bobDir, "SDS_PLAYER_NAME", "Bob", "SDS_STEAM_ID", "76561190000000002");
            Assert.True(bob.WaitFor("[Game] Ready"));
            foreach (string line in new[] { "click DalviraButton", "click Tabs/DirectConnect", "type IPField localhost:" + port, "submit IPField" }) bob.Type(line);
            // The join line is green and the leave line is red in the chat's rich text. Both must
            // appear within RunUntil's limit of 20.
            Assert.True(EngineLoop.RunUntil(() => ChatText.text.Contains("<color=#5dd42f>Bob joined the party!</color>"), 20));
            Assert.True(bob.WaitFor("Game loaded as client"));

            bob.Type("quit");
            Assert.True(EngineLoop.RunUntil(() => ChatText.text.Contains("<color=#bd1c1c>Bob left the party!</color>"), 20));
        }
    }
}
