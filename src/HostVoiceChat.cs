/*
 * Relays voice chat on the host. A client's "voicechat_raw" message is parsed as a
 * ClientVoicePacket, rewrapped as a ServerVoiceMessage stamped with the sender's PlayerCode and
 * the current time, and broadcast to every client as "voicechat_data". When a player leaves,
 * OnPlayerDisconnected broadcasts a disposal message for that player code and removes its entry
 * from playerPacketIds, the shared static map from player code to packet ID.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using ScheduleOne;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Persistence;
using ScheduleOne.UI.Management;
using ScheduleOne.DevUtilities;
using Newtonsoft.Json;

using Object = UnityEngine.Object;


namespace ScheduleDedicatedServerClientMod
{
    public class HostVoiceChat
    {
        // Per-player packet ID tracking
        public static Dictionary<string, int> playerPacketIds = new Dictionary<string, int>();

        /// <summary>
        /// Shape of the JSON a client sends with "voicechat_raw"; its fields are copied unchanged
        /// into a ServerVoiceMessage.
        /// </summary>
        [Serializable]
        public class ClientVoicePacket
        {
            public int packetId { get; set; }
            /// <summary>
            /// The sender's payload arrives under the JSON name "msg" but is exposed here as data.
            /// </summary>
            [JsonProperty("msg")]
            public string data { get; set; }
            public bool isDisposal { get; set; }
            public bool compressed { get; set; }
        }

        /// <summary>
        /// Shape of the JSON sent back out to clients, where steamid is filled with the sender's
        /// Player.PlayerCode.
        /// </summary>
        [Serializable]
        public class ServerVoiceMessage
        {
            public string steamid { get; set; }
            public string msg { get; set; }
            public int packetId { get; set; }
            /// <summary>
            /// Milliseconds since the Unix epoch in UTC, taken when the constructor runs.
            /// </summary>
            public long timestamp { get; set; }
            public bool isDisposal { get; set; }
            public bool compressed { get; set; }

            public ServerVoiceMessage(string playerId, string message, int packetId, bool isDisposal = false, bool isCompressed = false)
            {
                steamid = playerId;
                msg = message;
                this.packetId = packetId;
                this.isDisposal = isDisposal;
                this.compressed = isCompressed;
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// Only "voicechat_raw" is handled; any other command passes through the switch with no
        /// effect.
        /// </summary>
        public static void OnHMessageAsHost(NetworkConnection conn, string command, string data)
        {
            switch (command)
            {
                case "voicechat_raw":
                    try
                    {
                        // Find player by connection
                        Player player = Player.PlayerList.GetPlayer(conn);
                        // Messages from a connection with no matching player are dropped without
                        // logging, so only known players are relayed.
                        if (player == null) return;

                        // Malformed JSON throws here and is logged by the catch below; an empty
                        // payload deserializes to null, so reading packetId throws and lands in
                        // the same catch.
                        var voicePacket = JsonConvert.DeserializeObject<ClientVoicePacket>(data);
                        int packetId = voicePacket.packetId;
                        string voiceData = voicePacket.data;
                        bool isDisposal = voicePacket.isDisposal;
                        bool isCompressed = voicePacket.compressed;

                        // Create server voice message - keep sender ID but don't track packet IDs
                        var voiceMessage = new ServerVoiceMessage(player.PlayerCode, voiceData, packetId, isDisposal, isCompressed);
                        // The relay goes out on Channel.Unreliable, so delivery and order are not
                        // guaranteed; packetId and the timestamp travel with each message.
                        string messageJson = JsonConvert.SerializeObject(voiceMessage);

                        // Broadcast voice chat message to all clients
                        ClientMessageHandler.BroadcastClientMessage("voicechat_data", messageJson, Channel.Unreliable);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Error processing voice chat message on server: {e.Message}");
                    }
                    break;
            }
        }

        // Method to handle player disconnections
        public static void OnPlayerDisconnected(string playerCode)
        {
            // Send a disposal packet to all clients to indicate this player has disconnected

            SendDisposalPacketForDisconnectedPlayer(playerCode);

            // Clean up player data
            if (playerPacketIds.ContainsKey(playerCode))
                playerPacketIds.Remove(playerCode);
        }

        // Send a disposal packet to all clients when a player disconnects
        private static void SendDisposalPacketForDisconnectedPlayer(string playerCode)
        {
            try
            {
                // Create an empty data payload for disposal packets
                string emptyData = string.Empty;

                int packetId = 0;
                // The ID comes from playerPacketIds. Example: a last recorded ID of 41 gives the
                // disposal packet ID 42, and a player code with no entry gets 0.
                if (playerPacketIds.ContainsKey(playerCode)) packetId = playerPacketIds[playerCode] + 1;

                // Create disposal packet with next packet ID but isDisposal=true
                var disposalMessage = new ServerVoiceMessage(
                    playerCode,
                    emptyData,
                    packetId,
                    isDisposal: true // This marks it as a disposal packet
                );
                // The disposal message carries an empty msg, isDisposal true and compressed false,
                // and travels on the same unreliable channel as ordinary voice relays.
                string disposalJson = JsonConvert.SerializeObject(disposalMessage);

                // Broadcast disposal packet to all clients
                ClientMessageHandler.BroadcastClientMessage("voicechat_data", disposalJson, Channel.Unreliable);
            }
            catch (Exception e)
            {
                Debug.LogError($"Error sending disposal packet for disconnected player: {e.Message}");
            }
        }
    }
}
