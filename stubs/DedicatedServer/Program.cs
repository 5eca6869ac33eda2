// Stand-in of the game's dedicated server: it takes Tugboat clients on this machine, does the game
// server's part for each (Main scene, player, player data and saves), prints what clients send with
// the mod's custom messages, and sends the server commands typed on its console.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Serializing;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using Newtonsoft.Json.Linq;
using ScheduleOne.GameTime;
using ScheduleOne.Networking;
using ScheduleOne.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DedicatedServer
{
    public static class Program
    {
        const uint HMessageID = 105;
        static NetworkManager nm;
        static Tugboat tugboat;
        static string consoleGrant = "false";

        public static void Main(string[] args)
        {
            ushort port = 38465;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--port") port = ushort.Parse(args[i + 1]);

            EngineLoop.Install();
            Application.Print = line => { if (!line.StartsWith("[Log]")) Console.WriteLine(line); };
            SceneManager.SceneBuilders["Main"] = () =>
            {
                var world = new GameObject("World");
                world.AddComponent<TimeManager>();
                world.AddComponent<DailySummary>().RegisterServerRpc(HMessageID, new ServerRpcDelegate(OnClientMessage));
            };
            SceneManager.LoadScene("Main");

            var go = new GameObject("NetworkManager");
            nm = go.AddComponent<NetworkManager>();
            go.AddComponent<ClientManager>();
            go.AddComponent<ServerManager>();
            tugboat = go.AddComponent<Tugboat>();
            go.AddComponent<TransportManager>().Transport = tugboat;
            tugboat.SetPort(port);
            tugboat.Initialize(nm, 0);
            GameNetwork.Install(nm);
            nm.OnRemoteConnected += conn => Console.WriteLine("[Server] client " + conn.ClientId + " connected");
            nm.OnRemoteDisconnected += conn => Console.WriteLine("[Server] client " + conn.ClientId + " disconnected");
            nm.ServerManager.StartConnection();
            Console.WriteLine("[Server] Listening on port " + tugboat.Port + ". Type '<command> <data>' to send a server command to every client, 'kick <reason>', 'players', or 'quit'.");

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!lines.IsCompleted || lines.Count > 0)
            {
                EngineLoop.Frame();
                Thread.Sleep(15);
                if (!lines.TryTake(out string command)) continue;
                command = command.Trim();
                if (command == "quit") break;
                if (command.Length > 0) Run(command);
            }
            nm.ServerManager.StopConnection(true);
        }

        static void Run(string line)
        {
            string[] parts = line.Split(' ', 2);
            string command = parts[0], data = parts.Length > 1 ? parts[1] : "";
            switch (command)
            {
                case "players":
                    foreach (var p in GameNetwork.ServerPlayers) Console.WriteLine("[Server] " + p.Key.ClientId + ": " + p.Value.Name + " (" + p.Value.Code + ")");
                    break;
                case "kick":
                    foreach (NetworkConnection conn in GameNetwork.ServerPlayers.Keys.ToList())
                    {
                        Send(conn, "disconnect_reason", data);
                        tugboat.Kick(conn);
                    }
                    break;
                default:
                    if (command == "console_access") consoleGrant = data;
                    foreach (NetworkConnection conn in GameNetwork.ServerPlayers.Keys.ToList()) Send(conn, command, data);
                    break;
            }
        }

        static void Send(NetworkConnection conn, string command, string data)
        {
            PooledWriter writer = WriterPool.Retrieve();
            writer.WriteString(new JObject { ["command"] = command, ["data"] = data }.ToString(Newtonsoft.Json.Formatting.None));
            DailySummary.Instance.SendTargetRpc(HMessageID, writer, Channel.Reliable, DataOrderType.Default, conn);
            writer.Store();
        }

        /// <summary>What the game's server does with a client's custom message, and the print of it.</summary>
        static void OnClientMessage(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            JObject msg = JObject.Parse(reader.ReadString());
            string command = (string)msg["command"], data = (string)msg["data"] ?? "";
            string name = GameNetwork.ServerPlayers.TryGetValue(conn, out GameNetwork.ServerPlayer p) ? p.Name : "client " + conn.ClientId;
            Console.WriteLine("[Client " + name + "] " + command + " " + (data.Length > 200 ? data.Substring(0, 200) + "... (" + data.Length + " chars)" : data));
            switch (command)
            {
                case "request_console_access":
                    Send(conn, "console_access", consoleGrant);
                    break;
                case "chat_message":
                    foreach (NetworkConnection each in GameNetwork.ServerPlayers.Keys.ToList()) Send(each, "add_chat_message", "<b>" + name + "</b>: " + data);
                    break;
            }
        }
    }
}
