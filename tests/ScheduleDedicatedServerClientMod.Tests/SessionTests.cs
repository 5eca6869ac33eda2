/*
 * Runs the game client end to end against a separate DedicatedServer process. StandIn launches
 * that process with dotnet on a free loopback port, writes server commands to its standard input
 * and collects everything it prints, so tests can wait for the messages the client sends.
 * SessionTests join through the Direct tab and check the transport, history, kicks, teleport,
 * console grants and chat. JoinRuleTests check how addresses and lobby ids are routed when nothing
 * answers. InGameRuleTests load Main with no session to check the console, pause and vehicle
 * patches. Game calls run inside OnMainThread scopes, and most waits pump EngineLoop with a
 * timeout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FishNet;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using ScheduleOne.DevUtilities;
using ScheduleOne.Networking;
using ScheduleOne.Persistence;
using ScheduleOne.PlayerScripts;
using ScheduleOne.UI;
using ScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace ScheduleDedicatedServerClientMod.Tests
{
    /// <summary>A stand-in program (the dedicated server or a second game) run beside the test, typed to and read.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The launched process, owned by this object; Dispose kills it together with its child
        /// processes.
        /// </summary>
        readonly Process process;
        /// <summary>
        /// Every line the process has printed so far. It is filled from an output callback on
        /// another thread, so every read and write locks the list itself.
        /// </summary>
        readonly List<string> output = new List<string>();
        /// <summary>
        /// Chosen once for each instance before the constructor body runs and passed as --port, so
        /// the test knows the server's port without parsing its output.
        /// </summary>
        public readonly int Port = FreePort();

        public StandIn(string program, string workDir, params string[] env)
        {
            // Runs program.dll from the test's output folder through dotnet. For example,
            // "DedicatedServer" with Port 50123 gives the arguments "<base>/DedicatedServer.dll
            // --port 50123". Stdin is redirected so Type can send commands, and stdout so the
            // output can be collected.
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program + ".dll") + " --port " + Port)
            { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = workDir };
            // env holds names and values in turn, so ("A","1","B","2") sets A=1 and B=2; its
            // length must be even.
            for (int i = 0; i < env.Length; i += 2) info.Environment[env[i]] = env[i + 1];
            process = Process.Start(info);
            // A null Data marks the end of the stream and is skipped. The handler is attached
            // before BeginOutputReadLine so that no early line is lost.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS assign an unused loopback port. The port is read and the
            // listener stopped at once, leaving the port for the caller. JoinRuleTests also use it
            // to get a port where nothing listens.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Type(string line) => process.StandardInput.WriteLine(line);
        /// <summary>
        /// A substring match against any line printed so far.
        /// </summary>
        public bool Printed(string text) { lock (output) return output.Any(l => l.Contains(text)); }
        /// <summary>
        /// Returns the first line containing the text, or null when there is none.
        /// </summary>
        public string Line(string text) { lock (output) return output.FirstOrDefault(l => l.Contains(text)); }
        /// <summary>
        /// Pumps the engine loop until the text has been printed, for up to the given seconds (15
        /// by default). Returns false on timeout so that callers can assert on the result.
        /// </summary>
        public bool WaitFor(string text, float seconds = 15) => EngineLoop.RunUntil(() => Printed(text), seconds);

        public void Dispose()
        {
            // Waits at most 5 s after killing. An InvalidOperationException from either call is
            // swallowed, so disposing never fails the test.
            try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>Joining the dedicated-server stand-in and the session jobs on it.</summary>
    public class SessionTests : GameTest
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own server
        /// process and port.
        /// </summary>
        readonly StandIn server;

        public SessionTests()
        {
            server = new StandIn("DedicatedServer", Dir);
            // Construction fails unless the server prints its startup line, so no test joins
            // before the server listens.
            Assert.True(server.WaitFor("Listening on port"));
        }

        /// <summary>
        /// The transport is a Multipass wrapper. Tests check which inner client transport it has
        /// switched to: Tugboat for addresses, FishySteamworks otherwise.
        /// </summary>
        static Multipass Transport => (Multipass)InstanceFinder.TransportManager.Transport;

        /// <summary>Joins from the Direct tab as the player does and waits for the game to count as loaded.</summary>
        void Join(string address)
        {
            // Opens the server menu, selects the DirectConnect tab, types the address and presses
            // Connect, the same clicks a player makes.
            GameObject.Find("DalviraButton").GetComponent<Button>().Click();
            Named("Tabs").transform.Find("DirectConnect").GetComponent<Button>().Click();
            Named("IPField").GetComponent<InputField>().text = address;
            Page("DirectConnect").transform.Find("Connect").GetComponent<Button>().Click();
            // The check runs right after the click with no frames in between, so the click itself
            // must set the Connecting text.
            Assert.Equal("Connecting to " + address + "...", ConnectText);
            // Counts as loaded only when the load manager reports a loaded game and the active
            // scene is Main; waits up to 20 s.
            Assert.True(EngineLoop.RunUntil(() => LoadManager.Instance.IsGameLoaded && SceneManager.GetActiveScene().name == "Main", 20));
        }

        void Kick(string reason)
        {
            // The server takes "kick <reason>". The client must then be back in Menu, with the
            // connect popup showing exactly that reason.
            server.Type("kick " + reason);
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "Menu" && ConnectText == reason, 20));
        }

        public override void Dispose()
        {
            using (OnMainThread())
            {
                // Only a client still on the forced Tugboat path is disconnected. The wait that
                // follows lets the return to Menu and any load finish, so the next test starts
                // idle.
                if (ServerManager.ForceTugboatConnect) InstanceFinder.ClientManager.StopConnection();
                EngineLoop.RunUntil(() => !ServerManager.ForceTugboatConnect && !LoadManager.Instance.IsLoading, 10);
                // A console grant is static state and would carry over into later tests unless
                // cleared here.
                ServerManager.IS_CONSOLE_ALLOWED = false;
            }
            // The server is killed only after the client has left, and outside the main-thread
            // scope.
            server.Dispose();
            base.Dispose();
        }

        [Fact]
        public void DirectConnectLoadsTheGameAndAKickEndsIt()
        {
            using var main = OnMainThread();
            string address = "localhost:" + server.Port;
            Join(address);
            Assert.IsType<Tugboat>(Transport.ClientTransport);
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
            Assert.True(Player.Local.IsLocalPlayer);
            Assert.False(LoadingScreen.Instance.IsOpen);
            // A successful join stores the address in PlayerPrefs under SDS_DalviraServerIP and as
            // the only history entry.
            Assert.Equal(address, PlayerPrefs.GetString("SDS_DalviraServerIP"));
            Assert.Equal(address, Assert.Single(ServerHistory.GetHistory()).ip_port);
            Assert.True(server.WaitFor("steam_ticket "));
            // The client reports a steam_ticket line, and the pattern requires it to end in one or
            // more pairs of lowercase hex digits.
            Assert.Matches("steam_ticket ([0-9a-f]{2})+$", server.Line("steam_ticket"));

            Kick("Bye");
            // After a kick the transport is back on FishySteamworks and the forced Tugboat flag is
            // cleared.
            Assert.IsType<FishySteamworks.FishySteamworks>(Transport.ClientTransport);
            Assert.False(ServerManager.ForceTugboatConnect);
        }

        [Fact]
        public void JoiningFromInsideAGameSavesTheServerThenJoinsAgain()
        {
            using var main = OnMainThread();
            Join("localhost:" + server.Port);
            Player first = Player.Local;
            // Joining while already in a game first returns to Menu. The first player's save
            // request must have returned by then, and a new local Player appears once the second
            // join has loaded.
            DalviraServerMenu.Instance.JoinServer("localhost:" + server.Port);
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "Menu", 10));
            Assert.True(first.playerSaveRequestReturned);
            Assert.True(EngineLoop.RunUntil(() => Player.Local != null && Player.Local != first && LoadManager.Instance.IsGameLoaded, 20));
        }

        [Fact]
        public void ServerCommandsTeleportAndGrantTheConsole()
        {
            using var main = OnMainThread();
            Join("localhost:" + server.Port);
            // The settings window's Blocker is active whenever the server has not granted console
            // access.
            var blocker = Object.FindObjectOfType<ScheduleOne.UI.Settings.GameSettingsWindow>(true).Blocker;
            Assert.True(blocker.activeSelf);
            server.Type("teleport 1500,-2000,250");
            // The coordinates in the teleport command arrive divided by 1000, so 1500,-2000,250
            // becomes (1.5, -2, 0.25).
            Assert.True(EngineLoop.RunUntil(() => Player.Local.transform.position == new Vector3(1.5f, -2f, 0.25f)));
            server.Type("console_access true");
            Assert.True(EngineLoop.RunUntil(() => !blocker.activeSelf));
            server.Type("console_access false");
            Assert.True(EngineLoop.RunUntil(() => blocker.activeSelf));
        }

        [Fact]
        public void ConsoleOpensOnlyWhenGrantedAndReportsCommands()
        {
            using var main = OnMainThread();
            Join("localhost:" + server.Port);
            ConsoleUI console = Object.FindObjectOfType<ConsoleUI>();
            // F10 without a grant only sends request_console_access to the server. Ten frames
            // later the console canvas is still off.
            Press(KeyCode.F10);
            Assert.True(server.WaitFor("request_console_access"));
            Frames(10);
            Assert.False(console.canvas.enabled);

            server.Type("console_access true");
            // The grant arrives asynchronously, so the test waits for the static flag before
            // pressing F10 again.
            Assert.True(EngineLoop.RunUntil(() => ServerManager.IS_CONSOLE_ALLOWED));
            Press(KeyCode.F10);
            Assert.True(console.canvas.enabled);
            // An open console registers itself as an active UI element on the player camera under
            // its object name.
            Assert.Contains(console.name, PlayerSingleton<PlayerCamera>.Instance.activeUIElements);
            console.InputField.text = "SetTime 1330";
            console.InputField.onSubmit.Invoke(console.InputField.text);
            // The command runs locally, so the game time becomes 1330 at once. The server is then
            // told the command in lowercase as "ran_console_command settime 1330".
            Assert.Equal(1330, ScheduleOne.GameTime.TimeManager.Instance.CurrentTime);
            Assert.True(server.WaitFor("ran_console_command settime 1330"));
            // An Escape that closes the console must not also open the pause menu.
            Press(KeyCode.Escape);
            Assert.False(console.canvas.enabled);
            Assert.False(PauseMenu.Instance.IsPaused);
        }

        [Fact]
        public void ChatGoesThroughTheServerAndClosesWithoutPausing()
        {
            using var main = OnMainThread();
            Join("localhost:" + server.Port);
            GameObject chat = Named("DalviraChat");
            // The first Return opens chat and the second sends the text and closes it. The message
            // goes to the server as chat_message and comes back into Messages, ending with the
            // closing bold tag and the text.
            Press(KeyCode.Return);
            Assert.True(HChat.IsOpen);
            chat.GetComponentInChildren<InputField>().text = "hello there";
            Press(KeyCode.Return);
            Assert.False(HChat.IsOpen);
            Assert.True(server.WaitFor("chat_message hello there"));
            Text messages = DalviraServerMenu.FindGOByName(chat, "Messages").GetComponentInChildren<Text>();
            Assert.True(EngineLoop.RunUntil(() => messages.text.EndsWith("</b>: hello there")));

            // With chat reopened, held W must not reach the vehicle, so throttle stays 0 after 3
            // frames. Escape closes chat without pausing, and within 2 s the still-held W reaches
            // throttle 1.
            Press(KeyCode.Return);
            Input.Hold(KeyCode.W);
            Frames(3);
            Assert.Equal(0f, Object.FindObjectOfType<LandVehicle>().Throttle);
            Press(KeyCode.Escape);
            Assert.False(HChat.IsOpen);
            Assert.False(PauseMenu.Instance.IsPaused);
            Assert.True(EngineLoop.RunUntil(() => Object.FindObjectOfType<LandVehicle>().Throttle == 1f, 2));
            Input.Release(KeyCode.W);

            // While ErrorsInChat is set, an error log line is appended to the chat in a color tag.
            // It is switched off straight away so that later errors stay out of chat.
            DalviraServerMenu.ErrorsInChat = true;
            Debug.LogError("Something broke");
            DalviraServerMenu.ErrorsInChat = false;
            Assert.EndsWith("<color=#bd1c1c>Something broke</color>", messages.text);

            // While chat is disabled, Return does not open it.
            HChat.Instance.ToggleEnabled(false);
            Press(KeyCode.Return);
            Assert.False(HChat.IsOpen);
            HChat.Instance.ToggleEnabled(true);
            _ = ForceConsoleEnabledPatch.lastConsoleClose; // its first read starts its 0.2 s
            // Waits past the 0.2 s window after a console close. This Escape is then not taken as
            // closing something, so it pauses.
            Thread.Sleep(250);
            Press(KeyCode.Escape);
            Frames(2);
            Assert.True(PauseMenu.Instance.IsPaused);
            // Resumes so that later tests do not start paused.
            PauseMenu.Instance.Resume();
        }
    }

    /// <summary>The routing and popups of joining, with nothing to join.</summary>
    public class JoinRuleTests : GameTest
    {
        public override void Dispose()
        {
            using (OnMainThread())
            {
                // Waits for any forced Tugboat join to end and for its 500 ms wait to pass, then
                // dismisses the connect popup and clears the lobby id that LobbyIdsGoTheSteamWay
                // sets.
                EngineLoop.RunUntil(() => !ServerManager.ForceTugboatConnect, 10);
                EngineLoop.RunFor(0.6f); // a join's 500 ms wait ends
                Named("ServerConnectInfo").GetComponentInChildren<Button>().Click();
                Singleton<Lobby>.Instance.LobbyID = 0;
            }
            base.Dispose();
        }

        [Fact]
        public void AddressesGoTheTugboatWayWithTheDefaultPortAndFailWithTheDefaultText()
        {
            using var main = OnMainThread();
            DalviraServerMenu.Instance.JoinServer("localhost");
            // A bare host with no port gets 38465 as the UDP port and takes the forced Tugboat
            // path.
            Assert.Equal(("localhost", 38465), (ServerManager.requestedIp, ServerManager.UDPPort));
            Assert.True(ServerManager.ForceTugboatConnect);
            // Close on the popup cancels the join, so the flag clears at once. After 100 frames
            // the Tugboat client has still not reached Started.
            Named("ServerConnectInfo").GetComponentInChildren<Button>().Click();
            Assert.False(ServerManager.ForceTugboatConnect);
            Frames(100);
            Assert.NotEqual(FishNet.Transporting.LocalConnectionState.Started, InstanceFinder.TransportManager.Transport.GetComponent<Tugboat>().ClientState);

            // Nothing listens on a port from FreePort, so the join fails with the generic failure
            // text within 10 s.
            int closed = StandIn.FreePort();
            DalviraServerMenu.Instance.JoinServer("127.0.0.1:" + closed);
            Assert.Equal(("127.0.0.1", closed), (ServerManager.requestedIp, ServerManager.UDPPort));
            Assert.True(EngineLoop.RunUntil(() => ConnectText == "The server connection failed or has been terminated.", 10));

            // A disconnect_reason received before a failed join replaces the generic text and is
            // used up: the stored reason is null afterwards.
            DalviraServerMenu.OnHMessage("disconnect_reason", "Whitelist only");
            DalviraServerMenu.Instance.JoinServer("127.0.0.1:" + closed);
            Assert.True(EngineLoop.RunUntil(() => ConnectText == "Whitelist only", 10));
            Assert.Null(DalviraServerMenu.Instance.disconnect_reason);
        }

        [Fact]
        public void LobbyIdsGoTheSteamWay()
        {
            using var main = OnMainThread();
            // An all-digit value goes the Steam way. JoinLobby is logged, the connect popup stays
            // invisible at alpha 0, and the client transport is FishySteamworks.
            DalviraServerMenu.Instance.JoinServer("109775240000000000");
            Assert.True(EngineLoop.RunUntil(() => Printed.Contains("[Steam] JoinLobby 109775240000000000")));
            Assert.Equal(0f, Alpha(Named("ServerConnectInfo")));
            Assert.IsType<FishySteamworks.FishySteamworks>(((Multipass)InstanceFinder.TransportManager.Transport).ClientTransport);

            // This non-numeric value is answered with "Invalid Lobby ID.", and the server menu
            // stays shown.
            DalviraServerMenu.Instance.JoinServer("notanumber1");
            Assert.True(EngineLoop.RunUntil(() => ConnectText == "Invalid Lobby ID."));
            Assert.True(DalviraServerMenu.IsShown);

            // Joining the lobby id the client is already in is refused with its own message.
            Singleton<Lobby>.Instance.LobbyID = 109775240000000077;
            DalviraServerMenu.Instance.JoinServer("109775240000000077");
            Assert.Equal("You are already connected to this party.", ConnectText);

            // Empty input changes nothing. Five frames later the popup still shows the previous
            // text, and history stays empty because none of these joins recorded anything.
            DalviraServerMenu.Instance.JoinServer("");
            Frames(5);
            Assert.Equal("You are already connected to this party.", ConnectText);
            Assert.Empty(ServerHistory.GetHistory());
        }
    }

    /// <summary>The console, pause and vehicle patches in a Main scene with no session.</summary>
    public class InGameRuleTests : GameTest
    {
        public InGameRuleTests()
        {
            // Loads Main and adds a bare Player object with the camera, movement and inventory
            // components the patches look up. It then lets the 0.2 s console-close window run out,
            // so that Escape is able to pause.
            using var main = OnMainThread();
            SceneManager.LoadScene("Main");
            var player = new GameObject("Player");
            player.AddComponent<PlayerCamera>();
            player.AddComponent<PlayerMovement>();
            player.AddComponent<PlayerInventory>();
            _ = ForceConsoleEnabledPatch.lastConsoleClose; // its first read starts its 0.2 s
            Frames(3);
            Thread.Sleep(250);
        }

        [Fact]
        public void ConsoleStaysWithTheGameOffTheDedicatedPathAndClosedOverChatOrMenu()
        {
            using var main = OnMainThread();
            ConsoleUI console = Object.FindObjectOfType<ConsoleUI>();
            ServerManager.IS_CONSOLE_ALLOWED = true;
            // Even with console access allowed, opening the console leaves its canvas off while
            // the client is not on the forced Tugboat path.
            console.SetIsOpen(true);
            Assert.False(console.canvas.enabled);

            // Off that path, commands are refused with the host-only warning.
            ScheduleOne.Console.SubmitCommand(new List<string> { "setday", "4" });
            Assert.Contains("[Warning] Console commands are for the host only.", Printed);

            // While chat is open, closing the console leaves the canvas alone. The test enables
            // the canvas by hand, and it stays enabled. Chat, canvas and grant are all reset
            // afterwards.
            HChat.Instance.Open();
            console.canvas.enabled = true;
            console.SetIsOpen(false);
            Assert.True(console.canvas.enabled);
            HChat.Instance.Close();
            console.canvas.enabled = false;
            ServerManager.IS_CONSOLE_ALLOWED = false;
        }

        [Fact]
        public void GrantedConsoleCommandsRunHereAndUnknownOnesWarn()
        {
            using var main = OnMainThread();
            // On the forced Tugboat path with a grant, commands run here. The args list is
            // lowercased in place, an unknown command warns that it was not found, and no
            // host-only warning appears.
            ServerManager.IS_CONSOLE_ALLOWED = ServerManager.ForceTugboatConnect = true;
            try
            {
                var args = new List<string> { "NoSuchCommand", "X" };
                ScheduleOne.Console.SubmitCommand(args);
                Assert.Equal(new[] { "nosuchcommand", "x" }, args);
                Assert.Contains("[Warning] Command 'nosuchcommand' not found.", Printed);
                Assert.DoesNotContain("[Warning] Console commands are for the host only.", Printed);
            }
            finally { ServerManager.IS_CONSOLE_ALLOWED = ServerManager.ForceTugboatConnect = false; }
        }

        [Fact]
        public void EscapeThatClosesChatOrMenuDoesNotPause()
        {
            using var main = OnMainThread();
            // An Escape that closes chat does not pause, and a Pause straight after is refused as
            // well.
            HChat.Instance.Open();
            Press(KeyCode.Escape);
            Assert.False(HChat.IsOpen);
            Assert.False(PauseMenu.Instance.IsPaused);
            Assert.False(Pauses());

            // Opening or closing the server menu blocks pausing for a moment. After 250 ms, which
            // is past the 0.2 s window, Pause works again.
            DalviraServerMenu.Instance.ToggleMenu(1);
            Assert.False(Pauses());
            DalviraServerMenu.Instance.ToggleMenu(0);
            Assert.False(Pauses());
            Thread.Sleep(250);
            Assert.True(Pauses());
            PauseMenu.Instance.Resume();

            // Setting the last console close to now blocks pausing in the same way until 250 ms
            // have passed.
            ForceConsoleEnabledPatch.lastConsoleClose = DateTime.Now;
            Assert.False(Pauses());
            Thread.Sleep(250);
            Assert.True(Pauses());
            PauseMenu.Instance.Resume();
        }

        /// <summary>The game's own Pause, as the pause menu calls it; true when it paused.</summary>
        static bool Pauses()
        {
            // Pause is called directly, so a refusal shows as IsPaused staying false; callers
            // Resume after a true result.
            PauseMenu.Instance.Pause();
            return PauseMenu.Instance.IsPaused;
        }

        [Fact]
        public void VehicleInputWaitsForTheUIAndAMomentAfterChat()
        {
            using var main = OnMainThread();
            LandVehicle vehicle = Object.FindObjectOfType<LandVehicle>();
            // While chat is open, held D leaves the steer angle at 0. One frame after closing it
            // is still 0, and within 2 s it reaches 30.
            Input.Hold(KeyCode.D);
            HChat.Instance.Open();
            Frames(2);
            Assert.Equal(0f, vehicle.SteerAngle);
            HChat.Instance.Close();
            Frames(1);
            Assert.Equal(0f, vehicle.SteerAngle);
            Assert.True(EngineLoop.RunUntil(() => vehicle.SteerAngle == 30f, 2));
            // While another UI element is active, ExitVehicle is refused, so the vehicle stays
            // occupied.
            PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement("Other");
            vehicle.ExitVehicle();
            Assert.True(vehicle.Occupied);
            PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement("Other");
            // Releases D and runs two frames so that no input carries over into the next test.
            Input.Release(KeyCode.D);
            Frames(2);
        }
    }
}
