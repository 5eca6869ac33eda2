/*
 * Relays voice chat on the host. A client's "voicechat_raw" message is read as a ClientVoicePacket
 * and rewrapped as a ServerVoiceMessage tagged with the sender's PlayerCode and a send time. That
 * message is broadcast to clients as "voicechat_data" on the reliable channel. When a player
 * disconnects, a disposal message with no audio is broadcast for that player code, and the
 * player's entry in playerPacketIds is dropped. Both paths catch and log any exception rather than
 * letting it escape.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Persistence;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine.Networking;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod.Repeat2 {
    public class HostVoiceChat {
        //packet id, for player ID
        public static Dictionary<string, int> playerPacketIds = new Dictionary<string, int>();

        [Serializable]
        public class ClientVoicePacket {
            public int packetId { get; set; }
            /// <summary>
            /// The audio payload travels under the JSON key "msg", matching ServerVoiceMessage.msg,
            /// so both directions use the same field name.
            /// </summary>
            [JsonProperty("msg")]
            public string data { get; set; }
            public bool isDisposal { get; set; }
            public bool compressed { get; set; }
        }

        [Serializable]
        public class ServerVoiceMessage {
            /// <summary>
            /// Holds the player's PlayerCode, as assigned both when relaying audio and when sending
            /// a disposal.
            /// </summary>
            public string steamid { get; set; }
            public string msg { get; set; }
            public int packetId { get; set; }
            public long timestamp { get; set; }
            public bool isDisposal { get; set; }
            public bool compressed { get; set; }

            public ServerVoiceMessage(string playerId, string message, int packetId, bool isDisposal = false, bool isCompressed = false) {
                steamid = playerId;
                msg = message;
                this.packetId = packetId;
                this.isDisposal = isDisposal;
                this.compressed = isCompressed;
                // Unix time in milliseconds, UTC, taken when the message is built.
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        public static void OnHMessageAsHost(NetworkConnection conn, string command, string data) {
            switch (command) {
                case "voicechat_raw":
                    try {
                        Player player = Player.GetPlayer(conn);
                        // Connections with no matching player are dropped before the payload is
                        // parsed.
                        if (!player) return; // If player not found, skip processing
                        ClientVoicePacket clientPacket = JsonConvert.DeserializeObject<ClientVoicePacket>(data);
                        int packetId = clientPacket.packetId;
                        string audioData = clientPacket.data;
                        bool isDisposal = clientPacket.isDisposal;
                        bool isCompressed = clientPacket.compressed;

                        ServerVoiceMessage serverMessage = new ServerVoiceMessage(
                            player.PlayerCode, audioData, packetId, isDisposal, isCompressed
                        );


                        string outgoingMessage = JsonConvert.SerializeObject(serverMessage);
                        // Malformed JSON or a null packet throws inside this try and is only
                        // logged.
                        ClientMessageHandler.BroadcastClientMessage("voicechat_data", outgoingMessage, Channel.Reliable);

                    } catch (Exception e) {
                        Debug.LogError("Error processing voice chat message on server: " + e.Message);
                    }
                    break;
            }
        }

        public static void OnPlayerDisconnected(string playerCode) {
            // Sent before the dictionary entry is removed, because the packet id is read from that
            // entry.
            SendDisposalPacketForDisconnectedPlayer(playerCode);
            if (playerPacketIds.ContainsKey(playerCode)) playerPacketIds.Remove(playerCode);
        }

        private static void SendDisposalPacketForDisconnectedPlayer(string playerCode) {
            // Send a disposal packet for a disconnected player to clean up their stream
            try {
                string audioData = string.Empty; // Empty for disposal packet
                int packetId = 0;
                if (playerPacketIds.ContainsKey(playerCode)) {
                    // Example: a last id of 41 gives a disposal id of 42; with no entry the id is
                    // 0.
                    packetId = playerPacketIds[playerCode] + 1;
                }

                ServerVoiceMessage serverMessage = new ServerVoiceMessage(
                    playerCode, audioData, packetId, true, false
                );

                string outgoingMessage = JsonConvert.SerializeObject(serverMessage);
                ClientMessageHandler.BroadcastClientMessage("voicechat_data", outgoingMessage, Channel.Reliable);

            } catch (Exception e) {
                Debug.LogError("Error sending disposal packet for disconnected player: " + e.Message);
            }
        }
    }
}
