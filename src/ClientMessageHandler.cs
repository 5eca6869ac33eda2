/*
 * Carries custom command and data messages over the game's networking by using the DailySummary
 * network object. A Harmony postfix on DailySummary.Awake registers HMessageID twice: as a target
 * RPC, for server to one client, and as a server RPC, for client to server. It also registers a
 * separate target RPC, id 101. Each message is an HMessage serialized to one JSON string.
 * SendMessage and SendClientMessage write that string, and the receive handlers parse it and pass
 * command and data to the client-side or host-side dispatcher. Sending needs
 * NetworkSingleton<DailySummary>.Instance to exist with these RPCs registered.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using Newtonsoft.Json;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using ScheduleOne.PlayerScripts;
using ScheduleOne.UI;
using System;
using UnityEngine;
using static ScheduleDedicatedServerClientMod.ClientMessageHandler;

namespace ScheduleDedicatedServerClientMod
{

    public class ClientMessageHandler
    {
        /// <summary>
        /// One number serves both directions: it is registered as a target RPC and as a server RPC,
        /// and every send in this class uses it.
        /// </summary>
        public static uint HMessageID = 105;

        [HarmonyPatch(typeof(DailySummary), "Awake")]
        public static class CustomClientMessageHandlerPatch
        {
            private static void Postfix(DailySummary __instance)
            {
                // Registration runs on every DailySummary Awake, so the handlers are attached
                // whenever that network object is created.
                __instance.RegisterTargetRpc(HMessageID, new ClientRpcDelegate(OnHMessageReceived));
                // Id 101 is its own target RPC, and its handler only reads a single boolean from
                // the payload.
                __instance.RegisterTargetRpc(101, new ClientRpcDelegate(OnOldConsoleAccessReceived));
                __instance.RegisterServerRpc(HMessageID, new ServerRpcDelegate(OnHMessageAsHostReceived));
            }

            private static async void OnOldConsoleAccessReceived(PooledReader reader, Channel channel)
            {
                bool enabled = reader.ReadBoolean();
            }

            private static async void OnHMessageAsHostReceived(PooledReader reader, Channel channel, NetworkConnection conn)
            {
                string raw = reader.ReadString();
                // The string is read before this check, so on a non-server the payload is consumed
                // and then dropped.
                if (!InstanceFinder.IsServer) return;
                try
                {
                    // JSON text of null gives a null msg, which is skipped. Malformed JSON throws
                    // and is logged below, so a bad message never reaches the dispatchers.
                    var msg = JsonConvert.DeserializeObject<HMessage>(raw);
                    // conn is the sending client's connection, so host-side handlers receive who
                    // sent the command.
                    if (msg != null) OnHMessageAsHost(conn, msg.command, msg.data);
                }
                catch (Exception ex)
                {
                    Debug.LogError("An error occured when deserializing a custom message " + ex);
                }
            }

            private static async void OnHMessageReceived(PooledReader reader, Channel channel)
            {
                string raw = reader.ReadString();
                try
                {
                    var msg = JsonConvert.DeserializeObject<HMessage>(raw);
                    if (msg != null) OnHMessage(msg.command, msg.data);
                }
                catch (Exception ex)
                {
                    Debug.LogError("An error occured when deserializing a custom message " + ex);
                }
            }
        }

        public class HMessage
        {
            public string command;
            public string data;
        }

        public static void BroadcastClientMessage(string command, string data, Channel channel = Channel.Reliable)
        {
            // Sends one target RPC per entry in Player.PlayerList, so each player gets its own
            // copy on the given channel.
            Player.PlayerList.ForEach(ply =>
            {
                SendClientMessage(ply.Connection, command, data, channel);
            });
        }

        public static void SendClientMessage(NetworkConnection conn, string command, string data = "", Channel channel = Channel.Reliable)
        {
            var obj = new HMessage
            {
                command = command,
                data = data
            };
            // For example, command "chat" and data "hi" become {"command":"chat","data":"hi"},
            // which is written as a single string.
            var msg = JsonConvert.SerializeObject(obj);
            PooledWriter pooledWriter = WriterPool.Retrieve();
            pooledWriter.WriteString(msg);
            DailySummary instance = NetworkSingleton<DailySummary>.Instance;
            instance.SendTargetRpc(HMessageID, pooledWriter, channel, DataOrderType.Default, conn, false, true);
            // The writer comes from the pool and goes back to it only after the RPC has been sent
            // from it.
            pooledWriter.Store();
        }

        public static void OnHMessage(string command, string data)
        {
            // Every received message goes to all four handlers in this fixed order, and HChat gets
            // null as its third argument here.
            HChat.OnHMessage(command, data, null);
            ServerManager.OnHMessage(command, data);
            DalviraServerMenu.OnHMessage(command, data);
            VoiceChat.OnHMessage(command, data);
        }

        public static void OnHMessageAsHost(NetworkConnection conn, string command, string data)
        {
            HChat.OnHMessageAsHost(conn, command, data);
            // The host side passes each message only to HChat and HostVoiceChat, each with the
            // sender's connection.
            HostVoiceChat.OnHMessageAsHost(conn, command, data);
        }

        public static void SendMessage(string command, string data = "", Channel channel = Channel.Reliable)
        {
            var obj = new HMessage { command = command, data = data };
            var msg = JsonConvert.SerializeObject(obj);
            DailySummary instance = NetworkSingleton<DailySummary>.Instance;
            PooledWriter pooledWriter = WriterPool.Retrieve();
            pooledWriter.WriteString(msg);
            // Travels to the server as the server RPC, where OnHMessageAsHostReceived parses it.
            instance.SendServerRpc(HMessageID, pooledWriter, channel, DataOrderType.Default);
            pooledWriter.Store();
        }
    }
}
