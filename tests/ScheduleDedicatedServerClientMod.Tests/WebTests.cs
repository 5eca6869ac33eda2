/*
 * Tests the Servers and Recent tabs, the mod updater and the heartbeat against WebServicesApp, an
 * ASP.NET Core app started in-process on a random loopback port with a JSON server list. Serve
 * writes the list, starts the app and returns its address, which tests place in
 * DalviraServerMenu.SERVER_URL. The menu is then driven by clicking buttons and reading the active
 * entries under each page's Content. The statics the tests change are captured when the instance
 * is built and restored in Dispose, which also stops every app that was started.
 */
using System.IO.Compression;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using ScheduleOne.Networking;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WebServices;
using Xunit;

namespace ScheduleDedicatedServerClientMod.Tests
{
    /// <summary>The Servers and Recent tabs, the updater and the heartbeat against the web stand-in on a local port.</summary>
    public class WebTests : GameTest
    {
        /// <summary>
        /// Field initializers run for every test instance, so these hold the values from before the
        /// test.
        /// </summary>
        readonly string serverUrl = DalviraServerMenu.SERVER_URL, requestedIp = ServerManager.requestedIp;
        readonly int udpPort = ServerManager.UDPPort;
        readonly List<WebApplication> apps = new List<WebApplication>();
        /// <summary>
        /// A no-op unless UpdateIntoTestFolder replaces it with code that restores the updater.
        /// </summary>
        Action undo = () => { };

        string Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Dir, name), text);
            return Path.Combine(Dir, name);
        }

        /// <summary>Starts the web stand-in with this server list; gives its address.</summary>
        string Serve(string servers, params string[] options)
        {
            // The file name includes the number of apps already started, servers0.json then
            // servers1.json, so every app keeps its own list.
            string file = Write("servers" + apps.Count + ".json", servers);
            // Port 0 binds a random free port. Extra options are appended after the defaults, and
            // the https test relies on its own --urls taking effect over the first.
            var app = WebServicesApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--servers", file }.Concat(options).ToArray());
            // Started on the thread pool and waited on, so StartAsync does not depend on the main
            // thread this call blocks.
            Task.Run(() => app.StartAsync()).Wait();
            apps.Add(app);
            // The first bound address, including the port that was actually assigned.
            return app.Urls.First();
        }

        public override void Dispose()
        {
            // Every app started by Serve is disposed, then the menu URL, the requested address and
            // the updater are restored.
            foreach (WebApplication app in apps) Task.Run(() => app.DisposeAsync().AsTask()).Wait();
            DalviraServerMenu.SERVER_URL = serverUrl;
            (ServerManager.requestedIp, ServerManager.UDPPort) = (requestedIp, udpPort);
            undo();
            base.Dispose();
        }

        const string Closed = "http://127.0.0.1:1"; // nothing listens there

        static T Await<T>(Task<T> task)
        {
            // Pumps frames until the task is done, for at most 20 s, instead of blocking, so the
            // game keeps running while the request completes.
            Assert.True(EngineLoop.RunUntil(() => task.IsCompleted, 20));
            return task.Result;
        }

        static GameObject Find(GameObject parent, string name) => DalviraServerMenu.FindGOByName(parent, name);
        static Transform Entries(string page) => Find(Page(page), "Content").transform;
        /// <summary>
        /// The names of the page's active entries, in their display order.
        /// </summary>
        static string[] Shown(string page) => Entries(page).Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name).ToArray();
        /// <summary>
        /// The text of each named child field of one entry, in the order given.
        /// </summary>
        static string[] Fields(string page, string entry, params string[] fields) => fields.Select(f => Entries(page).Find(entry).Find(f).GetComponent<Text>().text).ToArray();
        static Text NoServersText(string page) => Find(Page(page), "NoServersText").GetComponent<Text>();
        static InputField Search(string page) => Find(Page(page), "Searchbar").GetComponent<InputField>();
        static void Click(GameObject parent, string name) => Find(parent, name).GetComponent<Button>().Click();

        static void Refresh()
        {
            Click(Page("Servers"), "RefreshBtn");
            // The refresh counts as done once the status text is no longer "Retrieving
            // servers...".
            Assert.True(EngineLoop.RunUntil(() => NoServersText("Servers").text != "Retrieving servers..."));
        }

        /// <summary>Connect on an entry; once the join has started, the popup's Close cancels it as the player would.</summary>
        static string Join(string page, string entry, Func<bool> started)
        {
            // The popup text is read immediately after the click. Close is pressed only after the
            // join has visibly started, which cancels it.
            Entries(page).Find(entry).Find("Connect").GetComponent<Button>().Click();
            GameObject popup = Named("ServerConnectInfo");
            string shown = popup.GetComponentInChildren<Text>().text;
            Assert.True(EngineLoop.RunUntil(started));
            Click(popup, "Close");
            return shown;
        }

        [Fact]
        public void ServersTabListsSearchesFiltersJoinsAndRefreshes()
        {
            using var main = OnMainThread();
            DalviraServerMenu.SERVER_URL = Serve("""
                [{"servername":"Foo","ip":"127.0.0.1","port":"2","players":2},
                 {"servername":"Local","ip":"::1","port":"1","players":5},
                 {"servername":"Bob's game (steam)","players":1,"steam":true,"steamid":"109775240000000001"}]
                """);
            Refresh();
            // Entries are ordered by players, so 5, 2, 1 gives Local, Foo, then the Steam entry.
            Assert.Equal(new[] { "Local", "Foo", "Bob's game (steam)" }, Shown("Servers"));
            // The search is case-insensitive and matches within names, so "FO" finds only Foo.
            Search("Servers").text = "FO";
            Assert.Equal(new[] { "Foo" }, Shown("Servers"));
            Search("Servers").text = "";
            Toggle selfHosted = Named("ShowSelfHosted").GetComponentInChildren<Toggle>();
            // Turning off ShowSelfHosted hides the Steam entry.
            selfHosted.isOn = false;
            Assert.Equal(new[] { "Local", "Foo" }, Shown("Servers"));
            selfHosted.isOn = true;

            // The ::1 entry is recorded in history and requested as localhost, with port 1 taken
            // from the port string.
            Assert.Equal("Connecting to Local...", Join("Servers", "Local", () => ServerHistory.GetHistory().Any(h => h.ip_port == "localhost:1")));
            Assert.Equal(("localhost", 1), (ServerManager.requestedIp, ServerManager.UDPPort));

            // With the app stopped, the fetch fails, the list empties and the status says no
            // servers were found.
            Task.Run(() => apps[0].StopAsync()).Wait();
            Refresh();
            Assert.Empty(Shown("Servers"));
            Assert.Equal("No servers found.", NoServersText("Servers").text);
        }

        [Fact]
        public void ListSortsPartnersFirstPrefixedEmptyLastAndFlagsWhitelist()
        {
            using var main = OnMainThread();
            DalviraServerMenu.SERVER_URL = Serve("""
                [{"servername":"A DradeRio One","players":0},{"servername":"Empty","players":0},{"servername":"Busy","players":7},
                 {"servername":"Mid | Whitelist","players":3},{"servername":"Partner","players":1,"partnertext":"Our partner"},
                 {"servername":"A DradeRio Two","players":2}]
                """);
            Refresh();
            // The partner entry comes first despite its 1 player, and the rest follow by players:
            // 7, 3, 2. Of the two empty servers, the one with the A DradeRio prefix goes last.
            Assert.Equal(new[] { "Partner", "Busy", "Mid", "A DradeRio Two", "Empty", "A DradeRio One" }, Shown("Servers"));
            // A " | Whitelist" suffix is removed from the shown name and shown as a colored Yes;
            // other entries show No.
            Assert.Equal(new[] { "<color=#ba3636>Yes</color>", "No" }, new[] { "Mid", "Busy" }.Select(n => Fields("Servers", n, "Whitelisted")[0]));
            Assert.Equal("Our partner", Fields("Servers", "Partner", "PartnerText")[0]);
        }

        [Fact]
        public void RecentTabShowsJoinedServersNewestFirst()
        {
            using var main = OnMainThread();
            const string alpha = """{"servername":"Alpha | Whitelist","ip":"127.0.0.1","port":"3","players":3,"maxplayers":10,"days":4,"time":1330}""";
            DalviraServerMenu.SERVER_URL = Serve("[" + alpha + "]");
            Refresh();
            // The Recent tab looks servers up in whichever list SERVER_URL points to now, and this
            // second list adds Beta.
            DalviraServerMenu.SERVER_URL = Serve("[" + alpha + """,{"servername":"Beta","ip":"127.0.0.2","port":"3","players":1,"maxplayers":4}]""");
            ServerHistory.AddToHistory("127.0.0.2:3");
            // Keeps the two timestamps apart so the newest-first order is certain.
            Thread.Sleep(20);
            ServerHistory.AddToHistory("127.0.0.1:3");

            Click(Named("Tabs"), "RecentServers");
            Assert.True(EngineLoop.RunUntil(() => Entries("RecentServers").Find("Beta") != null));
            Assert.Equal(new[] { "127.0.0.1:3", "Beta" }, Shown("RecentServers"));
            // The whitelist suffix is removed from the name. Players show as players/max, and time
            // 1330 shows as 1:30 PM.
            Assert.Equal(new[] { "Alpha", "3/10", "4", "1:30 PM", "<color=#ba3636>Yes</color>" },
                Fields("RecentServers", "127.0.0.1:3", "ServerName", "Players", "Days", "IngameTime", "Whitelisted"));
            Search("RecentServers").text = "bet";
            Assert.Equal(new[] { "Beta" }, Shown("RecentServers"));
            Search("RecentServers").text = "";

            DateTime before = DateTime.Now;
            // Joining from Recent updates that entry's lastPlayed time and requests its ip and
            // port.
            Assert.Equal("Connecting to Alpha...", Join("RecentServers", "127.0.0.1:3", () => ServerHistory.GetHistory().Any(h => h.lastPlayed >= before)));
            Assert.Equal(("127.0.0.1", 3), (ServerManager.requestedIp, ServerManager.UDPPort));

            // Clear empties the history and the tab, and the status changes to no recent servers
            // found.
            Click(Page("RecentServers"), "ClearBtn");
            Assert.Empty(Shown("RecentServers"));
            Assert.Equal("No recent servers found.", NoServersText("RecentServers").text);
            // Switches back to Servers so that later tests start on that tab.
            Click(Named("Tabs"), "Servers");
        }

        [Fact]
        public void RecentServerUnknownOrUnreachableIsMarkedOffline()
        {
            using var main = OnMainThread();
            ServerHistory.AddToHistory("127.0.0.9:4");
            // Both a list without the server and an address with nothing listening mark the entry
            // Offline, with N/A as its players.
            foreach (string list in new[] { Serve("[]"), Closed })
            {
                DalviraServerMenu.SERVER_URL = list;
                DalviraServerMenu.Instance.RefreshHistoryList();
                Assert.True(EngineLoop.RunUntil(() => Fields("RecentServers", "127.0.0.9:4", "ServerName")[0] == "127.0.0.9:4 <color=#a83232>(Offline)</color>"));
                Assert.Equal("N/A", Fields("RecentServers", "127.0.0.9:4", "Players")[0]);
            }
        }

        static void Zip(string path, params string[] entries)
        {
            // Create mode does not overwrite an existing file, so any older zip is deleted first.
            // Each entry's content is "bytes of <name>".
            File.Delete(path);
            using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (string entry in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write("bytes of " + entry);
        }

        /// <summary>The booted updater's game folder is the runner's (it holds SyteRia.dll): use this test's folder.</summary>
        ModUpdater UpdateIntoTestFolder()
        {
            ModUpdater updater = DalviraServerMenu.modUpdater;
            // The private download and extract paths are read and written by reflection. The old
            // values, the download URL and the menu's visibility are kept so that Dispose can put
            // them back through undo.
            FieldInfo[] paths = new[] { "downloadPath", "extractPath" }.Select(n => typeof(ModUpdater).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance)).ToArray();
            var old = (paths[0].GetValue(updater), paths[1].GetValue(updater), updater.downloadUrl, updater.updateMenu.activeSelf);
            paths[0].SetValue(updater, Path.Combine(Dir, "update.zip"));
            paths[1].SetValue(updater, Dir);
            undo = () => { paths[0].SetValue(updater, old.Item1); paths[1].SetValue(updater, old.Item2); updater.downloadUrl = old.Item3; updater.updateMenu.SetActive(old.Item4); };
            return updater;
        }

        static void Close(GameObject popup)
        {
            // Waits until the popup has faded in fully before pressing Close.
            Assert.True(EngineLoop.RunUntil(() => Alpha(popup) >= 1f));
            Click(popup, "Close");
        }

        [Fact]
        public void NewerVersionDownloadsAndWritesTheDllAndLoaderPlugin()
        {
            using var main = OnMainThread();
            ModUpdater updater = UpdateIntoTestFolder();
            Zip(Path.Combine(Dir, "site.zip"), "SyteRia.dll", "Plugins/SyteRia.MelonLoader.dll");
            string site = Serve("[]", "--version-file", Write("version.txt", "9.0.0\n"), "--zip", Path.Combine(Dir, "site.zip"));
            // The trailing newline in the version file is dropped, so "9.0.0\n" is read as
            // "9.0.0".
            Assert.Equal("9.0.0", Await(ModUpdater.CheckLatestVersion(site + "/static/clientmodversion.txt")));

            // What FetchForUpdates does with a newer version (its address is fixed, so it isn't called here).
            updater.updateMenu.SetActive(true);
            updater.downloadUrl = site + "/static/SyteRia.zip";
            // AutoUpdate opens a confirm popup. YesDownload then downloads and extracts the
            // archive, and the downloaded popup shows when it is done.
            Click(updater.NewUpdateAvailable, "AutoUpdate");
            Assert.True(EngineLoop.RunUntil(() => Alpha(updater.ConfirmPopup) >= 1f));
            Click(updater.ConfirmPopup, "YesDownload");
            Close(updater.DownloadedPopup);
            // The DLL lands in the folder, and the loader plugin lands under Plugins, keeping the
            // archive's subfolder.
            Assert.Equal("bytes of SyteRia.dll", File.ReadAllText(Path.Combine(Dir, "SyteRia.dll")));
            Assert.Equal("bytes of Plugins/SyteRia.MelonLoader.dll", File.ReadAllText(Path.Combine(Dir, "Plugins", "SyteRia.MelonLoader.dll")));
            Assert.Contains(Printed, l => l.StartsWith("[Log] SDSUpdate Download Progress: "));
        }

        [Fact]
        public void ExtractGoesPastAnUnwritableLoaderEntryAndNamesAMissingDll()
        {
            using var main = OnMainThread();
            ModUpdater updater = UpdateIntoTestFolder();
            // A file named Plugins stops that folder from being created. The plugin entry is then
            // skipped with a warning, while the DLL is still extracted and success is still shown.
            Write("Plugins", "a file where the folder would go");
            Zip(Path.Combine(Dir, "update.zip"), "SyteRia.dll", "Plugins/SyteRia.MelonLoader.dll");
            updater.ExtractDllFile();
            Assert.Contains(Printed, l => l.StartsWith("[Warning] SDSUpdate: Couldn't extract Plugins/SyteRia.MelonLoader.dll"));
            Assert.Equal("bytes of SyteRia.dll", File.ReadAllText(Path.Combine(Dir, "SyteRia.dll")));
            Close(updater.DownloadedPopup);

            Zip(Path.Combine(Dir, "update.zip"), "Readme.txt");
            // An archive without SyteRia.dll shows the download error popup, with the missing file
            // named on the second line.
            updater.ExtractDllFile();
            Assert.Equal("An error occured when downloading the update.\nFile SyteRia.dll not found in archive.",
                updater.DownloadError.transform.Find("Text (Legacy)").GetComponent<Text>().text);
            Close(updater.DownloadError);
        }

        [Fact]
        public void CheckLatestVersionGivesEmptyOnFailure()
        {
            using var main = OnMainThread();
            string site = Serve("[]");
            // This app serves over https with the certificate written to cert.crt, which the
            // client does not trust.
            string https = Serve("[]", "--urls", "https://127.0.0.1:0", "--cert-out", Path.Combine(Dir, "cert.crt"), "--version-file", Write("version.txt", "9.0.0"));
            var missing = ModUpdater.CheckLatestVersion(site + "/static/clientmodversion.txt");
            var unreachable = ModUpdater.CheckLatestVersion(Closed + "/static/clientmodversion.txt");
            var untrusted = ModUpdater.CheckLatestVersion(https + "/static/clientmodversion.txt");
            // A missing file, a closed port and an untrusted certificate all give an empty string
            // rather than throwing.
            Assert.Equal(("", "", ""), (Await(missing), Await(unreachable), Await(untrusted)));
        }

        [Fact]
        public void HeartbeatsEndInTheMenuAndSendNothingWhenNotHosting()
        {
            using var main = OnMainThread();
            string list = DalviraServerMenu.SERVER_URL = Serve("[]");
            // In the Menu scene the heartbeat coroutine ends without yielding.
            Assert.False(DalviraServerMenu.Instance.DoHeartbeats().MoveNext()); // Menu

            SceneManager.LoadScene("Main");
            Frames(3);
            DalviraServerMenu.registerOnline = true;
            try
            {
                // In Main with registerOnline on, the coroutine yields to wait. Half a second
                // later the list is still empty, because nothing is hosted.
                Assert.True(DalviraServerMenu.Instance.DoHeartbeats().MoveNext()); // waits 30 s
                EngineLoop.RunFor(0.5f);
                Assert.Empty(Await(new ServerFetcher(list).GetServers()));
            }
            finally { DalviraServerMenu.registerOnline = false; }
        }

        [Fact]
        public void HeartbeatListsThisGameAsASteamEntryJoinedByLobbyId()
        {
            using var main = OnMainThread();
            string list = DalviraServerMenu.SERVER_URL = Serve("[]");
            Lobby lobby = Singleton<Lobby>.Instance;
            // Four empty slots make the reported maximum 4. Day 12 at time 1330 is the clock the
            // heartbeat reports.
            lobby.Players = new Steamworks.CSteamID[4]; // the game's own four slots, whatever an earlier test registered
            ulong lobbyId = lobby.LobbyID;
            var clock = new GameObject("TimeManager").AddComponent<TimeManager>();
            (clock.ElapsedDays, clock.CurrentTime) = (12, 1330);
            var player = new GameObject("Player").AddComponent<Player>();
            Player.PlayerList.Add(player);
            try
            {
                // The heartbeat carries the lobby id set at the moment of sending. The real id is
                // put back at once, and the listed entry must still join with ...099.
                lobby.LobbyID = 109775240000000099;
                SteamHost.DoHeartbeat();
                lobby.LobbyID = lobbyId;
                // Registration is asynchronous, so the list is polled until it holds exactly one
                // entry.
                Assert.True(EngineLoop.RunUntil(() => Await(new ServerFetcher(list).GetServers()).Count == 1));
            }
            finally { Player.PlayerList.Remove(player); }

            Refresh();
            // The entry is named after the Steam persona. The single player in PlayerList and the
            // 4 slots give 1/4, and Connect goes the Steam way through JoinLobby.
            string name = Steamworks.SteamFriends.GetPersonaName() + "'s game (steam)";
            Assert.Equal(new[] { name }, Shown("Servers"));
            Assert.Equal(new[] { "1/4", "12", "1:30 PM" }, Fields("Servers", name, "Players", "Days", "IngameTime"));
            Assert.Equal("Connecting to " + name + "...", Join("Servers", name, () => Printed.Contains("[Steam] JoinLobby 109775240000000099")));
        }
    }
}
