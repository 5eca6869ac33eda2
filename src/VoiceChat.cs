/*
 * Captures microphone audio, packs it into voice messages and sends them through the client
 * message handler. On the receiving side it puts incoming packets back in order and writes them
 * into one looping AudioSource per player. Tick drives sending: it tracks push-to-talk, starts and
 * stops the microphone, and every send interval reads the samples recorded since lastPos from a
 * one-second looping mic clip. OnHMessage drives receiving, using lastReceivedPacketIds and
 * pendingPackets to play each sender's packets in id order and hold back early ones.
 * Message_VoiceData is the wire format both sides share, and connections holds each player's audio
 * source and talk icon.
 */
using FishNet.Transporting;
using Newtonsoft.Json;
using ScheduleOne.PlayerScripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using static ScheduleDedicatedServerClientMod.DalviraServerMenu;
using static ScheduleDedicatedServerClientMod.VoiceChat;

namespace ScheduleDedicatedServerClientMod
{
    public class VoiceChat
    {
        /// <summary>
        /// One out-of-order packet held in pendingPackets until the packets before it arrive.
        /// CleanupExpiredPackets gives up on the gap once ReceivedTime is more than packetTimeout
        /// seconds old.
        /// </summary>
        public class VoicePacket
        {
            public int PacketId { get; set; }
            public string Message { get; set; }
            public DateTime ReceivedTime { get; set; }
            public bool IsDisposal { get; set; }
        }

        public static bool ENABLED = true;
        public static bool SHOW_OTHERS_INDICATOR = true;
        public static bool SHOW_SELF_INDICATOR = true;
        public static bool ALWAYS_TRANSMIT = false;
        /// <summary>
        /// INPUT_VOLUME and OUTPUT_VOLUME are percentages from 0 to 100; the Update methods reject
        /// values outside that range.
        /// </summary>
        public static int INPUT_VOLUME = 100;
        public static int OUTPUT_VOLUME = 100;
        public static bool PROXIMITYBASED = true;

        // Network quality settings
        public static int COMPRESSION_LEVEL = 2; // 0=None, 1=Fast, 2/3=Optimal
        public static int AUDIO_QUALITY = 2; // 0=Low, 1=Medium, 2=High, 3=Ultra
        public static int SAMPLE_RATE_DIVISOR = 1; // 1=Full, 2=Half, 3=Third, 4=Quarter
        public static bool OPTIMIZE_MONO = true;
        public static int PACKET_INTERVAL = 100; // ms between packets
        public static bool ENABLE_NOISE_GATE = false;
        /// <summary>
        /// Absolute sample level below which ApplyNoiseGate zeroes a sample; UpdateNetworkSettings
        /// clamps it to 0–1.
        /// </summary>
        public static float NOISE_GATE_THRESHOLD = 0.02f;

        public static float perDB = (float)Math.Pow(2, 0.1);
        public static string activeMic = "";
        public static bool logging = true;
        /// <summary>
        /// Device maximum rate from Microphone.GetDeviceCaps, or 44100 when the device reports
        /// zero. Divided by SAMPLE_RATE_DIVISOR, it is both the recording rate and the frequency
        /// stamped on every outgoing message.
        /// </summary>
        public static int maxFrequency;
        /// <summary>
        /// Read position in the looping mic clip. SendAudioData reads from here up to the current
        /// mic position and then moves it forward, and every mic restart resets it to 0.
        /// </summary>
        public static int lastPos = 0;
        /// <summary>
        /// Time of the last audio send. Tick compares it with sendIntervalMs to pace packets, and
        /// StartRecording sets it so the first packet waits one full interval.
        /// </summary>
        public static DateTime lastSent;
        public static float inputGain = 1f; //input volume
        public static float receiveGain = 1f;
        public static int sendIntervalMs = 100; //voice chat send interval ms
        /// <summary>
        /// The looping one-second clip the active microphone records into; both send methods read
        /// their samples from it, and it supplies the channel count that goes into messages.
        /// </summary>
        public static AudioClip micClip;
        public static AudioSource audioSelf;
        public static bool listenSelf = true;
        /// <summary>
        /// Returns activeMic while listenSelf is set, or in the Main scene while PTTKey is held or
        /// the release buffer is running; otherwise it returns null. Tick treats a change in this
        /// value as a cue to stop or start recording.
        /// </summary>
        public static string micToRecord { get { return (listenSelf || (SceneManager.GetActiveScene().name == "Main" && (Input.GetKey(PTTKey) || DateTime.UtcNow < pttReleaseTime))) ? activeMic : null; } }
        public static KeyCode PTTKey = KeyCode.X;
        public static bool isPTTKeyDown = false;
        /// <summary>
        /// Holds MaxValue while the key is held and MinValue before first use. After a release it
        /// holds the release time plus pttReleaseBuffer; audio keeps sending until then, and a new
        /// press only counts once it has passed.
        /// </summary>
        public static DateTime pttReleaseTime = DateTime.MinValue;
        public static float pttReleaseBuffer = 0.5f; // 500 milliseconds

        /// <summary>
        /// Sequence number for the next outgoing packet, reset to 0 by Start. Every send takes one,
        /// disposal packets included.
        /// </summary>
        private static int outgoingPacketId = 0;
        /// <summary>
        /// Per sender, the id of the last packet played in order; the next packet to play is this
        /// value plus one.
        /// </summary>
        private static Dictionary<string, int> lastReceivedPacketIds = new Dictionary<string, int>();
        /// <summary>
        /// Per sender, packets that arrived ahead of the expected id, sorted by id so they can be
        /// drained in order.
        /// </summary>
        private static Dictionary<string, SortedDictionary<int, VoicePacket>> pendingPackets = new Dictionary<string, SortedDictionary<int, VoicePacket>>();
        private static int maxPacketDelay = 5; // Maximum number of out-of-order packets to buffer
        private static float packetTimeout = 3f; // How long to keep packets before giving up

        /// <summary>
        /// Clamps every setting into range before storing it, for example a packet interval of 20
        /// becomes 50. The interval becomes the new send pace, and a running microphone is
        /// restarted so a new sample-rate divisor takes effect.
        /// </summary>
        public static void UpdateNetworkSettings(int compressionLevel, int audioQuality, int sampleRateDiv, bool optimizeMono, int packetInterval, bool enableNoiseGate, float noiseGateThresh)
        {
            COMPRESSION_LEVEL = Mathf.Clamp(compressionLevel, 0, 3);
            AUDIO_QUALITY = Mathf.Clamp(audioQuality, 0, 3);
            SAMPLE_RATE_DIVISOR = Mathf.Clamp(sampleRateDiv, 1, 4);
            OPTIMIZE_MONO = optimizeMono;
            PACKET_INTERVAL = Mathf.Clamp(packetInterval, 50, 500);
            ENABLE_NOISE_GATE = enableNoiseGate;
            NOISE_GATE_THRESHOLD = Mathf.Clamp01(noiseGateThresh);

            // Update send interval
            sendIntervalMs = PACKET_INTERVAL;

            // Update microphone settings if active
            if (!string.IsNullOrEmpty(activeMic) && Microphone.IsRecording(activeMic))
            {
                string micToRestart = activeMic;
                Microphone.End(micToRestart);

                // If the device is gone, the mic stays stopped. Tick then finds it not recording,
                // and StartRecording switches to another device.
                if (Microphone.devices.Contains(micToRestart))
                {
                    Microphone.GetDeviceCaps(micToRestart, out _, out maxFrequency);
                    if (maxFrequency == 0) maxFrequency = 44100; // zero: the device takes any rate
                    // For example, a 48000 Hz maximum with divisor 2 records at 24000 Hz.
                    int sampleRate = maxFrequency / SAMPLE_RATE_DIVISOR;
                    micClip = Microphone.Start(micToRestart, true, 1, sampleRate);
                    // The new clip starts writing at sample 0, so the read position must start
                    // there too.
                    lastPos = 0;
                }
            }
        }

        /// <summary>
        /// Only acts while transmitting, so the SHOW_SELF_INDICATOR toggle takes effect at once.
        /// When not transmitting, the icon is left to Tick, which hides it on release.
        /// </summary>
        public static void UpdateSelfIndicator()
        {
            if (selfTalkIcon == null)
                return;

            if (isPTTKeyDown)
            {
                if (!SHOW_SELF_INDICATOR)
                    HideUI(selfTalkIcon);
                else
                    ShowUI(selfTalkIcon);
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored and the current device is kept. A new device reaches
        /// the recorder through micToRecord on the next Tick, which ends the old device and starts
        /// the new one.
        /// </summary>
        public static void UpdateMicrophone(int microphone)
        {
            if (microphone < 0 || microphone >= Microphone.devices.Length)
                return;

            activeMic = Microphone.devices[microphone];
        }

        /// <summary>
        /// Maps 0–100 to a gain of 0–1 that ApplyInputVolume applies to outgoing samples; 75 gives
        /// 0.75. Values outside the range are ignored.
        /// </summary>
        public static void UpdateInputVolume(int volume)
        {
            if (volume < 0 || volume > 100)
                return;

            inputGain = volume / 100f;
            INPUT_VOLUME = volume;
        }

        /// <summary>
        /// Applies at once to every existing player's AudioSource. New sources and each processed
        /// packet read OUTPUT_VOLUME again.
        /// </summary>
        public static void UpdateOutputVolume(int volume)
        {
            if (volume < 0 || volume > 100)
                return;

            OUTPUT_VOLUME = volume;
            foreach (Connection connection in connections.Values)
            {
                if (connection.audio != null)
                {
                    connection.audio.volume = OUTPUT_VOLUME / 100f;
                }
            }
        }

        /// <summary>
        /// Clears the sequence state so both directions start afresh. Outgoing ids restart at 0,
        /// and the first incoming packet from each sender becomes its baseline.
        /// </summary>
        public static void Start()
        {
            Running = true;
            outgoingPacketId = 0;
            lastReceivedPacketIds.Clear();
            pendingPackets.Clear();
        }

        public static void Stop()
        {
            if (!string.IsNullOrEmpty(activeMic) && Microphone.IsRecording(activeMic)) Microphone.End(activeMic);
            // Iterates a copy because entries are removed inside the loop, which a live Dictionary
            // enumeration does not allow.
            foreach (KeyValuePair<string, Connection> pair in connections.ToList())
            {
                UnityEngine.Object.Destroy(pair.Value.audio.gameObject);
                connections.Remove(pair.Key);
            }
            if (audioSelf) UnityEngine.Object.Destroy(audioSelf.gameObject);
            connections.Clear();
            lastReceivedPacketIds.Clear();
            pendingPackets.Clear();
            Running = false;
        }

        /// <summary>
        /// Dropping the ordering state means a returning player's first packet becomes the new
        /// baseline. Without this, it could be discarded as older than the previous last id.
        /// </summary>
        public static void OnPlayerLeft(Player player)
        {
            if (connections.TryGetValue(player.PlayerCode, out Connection connection))
            {
                UnityEngine.Object.Destroy(connection.audio.gameObject);
                connections.Remove(player.PlayerCode);
            }

            lastReceivedPacketIds.Remove(player.PlayerCode);
            pendingPackets.Remove(player.PlayerCode);
        }

        /// <summary>
        /// Proximity makes each voice fully 3D with linear rolloff: full volume within 5 units and
        /// silent at 10. Global makes each voice 2D, so distance has no effect. CreatePlayer uses
        /// the same values for new sources.
        /// </summary>
        public static void SetChatMode(bool proximity)
        {
            PROXIMITYBASED = proximity;
            foreach (var connection in connections.Values)
            {
                connection.audio.spatialBlend = PROXIMITYBASED ? 1f : 0f;
                connection.audio.maxDistance = PROXIMITYBASED ? 10f : float.MaxValue;
                connection.audio.minDistance = PROXIMITYBASED ? 5f : 1f;
            }
        }

        /// <summary>
        /// Handles the server's voice commands. Everything is ignored while ENABLED is false, and
        /// unknown mode names change nothing.
        /// </summary>
        public static void OnHMessage(string command, string data)
        {
            if (!ENABLED) return;

            if (command == "voicechat_setmode")
            {
                switch (data)
                {
                    case "Proximity":
                        SetChatMode(true);
                        break;
                    case "Global":
                        SetChatMode(false);
                        break;
                }
            }
            else if (command == "voicechat_data")
            {
                try
                {
                    // Expects steamid, msg and packetId, with isDisposal and compressed optional.
                    // A missing required field throws, and the catch below logs it with the first
                    // 100 characters of data.
                    var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(data);
                    string steamid = jsonObject["steamid"].ToString();
                    string msg = jsonObject["msg"].ToString();
                    int packetId = jsonObject["packetId"].ToObject<int>();

                    bool isDisposal = false;
                    if (jsonObject["isDisposal"] != null)
                    {
                        isDisposal = jsonObject["isDisposal"].ToObject<bool>();
                    }

                    // Check for compression flag
                    bool isCompressed = false;
                    if (jsonObject["compressed"] != null)
                        isCompressed = jsonObject["compressed"].ToObject<bool>();

                    // Get the player object
                    Player player = Player.PlayerList.GetPlayer(steamid);
                    if (player == null)
                        return;

                    // Skip local player audio if configured
                    if (!listenSelf && player.IsLocalPlayer)
                        return;

                    // Process packet in sequence
                    if (!lastReceivedPacketIds.ContainsKey(steamid))
                    {
                        // Starting one below the first id seen makes that first packet the
                        // expected one, so it plays at once whatever number the sender has
                        // reached.
                        lastReceivedPacketIds[steamid] = packetId - 1; // Initialize with the value before
                        pendingPackets[steamid] = new SortedDictionary<int, VoicePacket>();
                    }

                    // For example, with last id 4 the expected id is 5. Packets 3 or 4 are
                    // dropped; 5 plays and then drains 6, 7 and so on from the buffer; 6 to 10 are
                    // buffered; 11 or higher is played as a restart.
                    int expectedNextPacket = lastReceivedPacketIds[steamid] + 1;

                    if (packetId < expectedNextPacket)
                    {
                        // This packet is old/duplicate, ignore it
                        return;
                    }
                    else if (packetId == expectedNextPacket)
                    {
                        // This is the next expected packet, process it immediately
                        ProcessVoicePacket(player, steamid, msg, isDisposal);
                        // Recorded only after playing, so ProcessPendingPackets starts from the id
                        // after this one.
                        lastReceivedPacketIds[steamid] = packetId;

                        // Now check if we have any subsequent packets in the buffer
                        ProcessPendingPackets(steamid);
                    }
                    else if (packetId > expectedNextPacket)
                    {
                        // This packet arrived early, buffer it for later
                        // Also make sure pendingPackets is initialized for this player
                        if (!pendingPackets.ContainsKey(steamid))
                        {
                            pendingPackets[steamid] = new SortedDictionary<int, VoicePacket>();
                        }

                        // Only buffer if we're not too far ahead (prevents memory issues)
                        if (packetId <= expectedNextPacket + maxPacketDelay)
                        {
                            // A second copy of the same id overwrites the first.
                            pendingPackets[steamid][packetId] = new VoicePacket
                            {
                                PacketId = packetId,
                                Message = msg,
                                ReceivedTime = DateTime.UtcNow,
                                IsDisposal = isDisposal
                            };
                        }
                        else
                        {
                            // Too far ahead, probably a sequence reset, so just process it
                            lastReceivedPacketIds[steamid] = packetId - 1;
                            // Buffered packets below the new id stay until CleanupExpiredPackets
                            // removes them.
                            ProcessVoicePacket(player, steamid, msg, isDisposal);
                            lastReceivedPacketIds[steamid] = packetId;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Error processing voice chat message: " + e.Message + ", data: " + data.Substring(0, Math.Min(100, data.Length)));
                }
            }
        }

        /// <summary>
        /// Plays one packet for a sender, creating its AudioSource and icon on first use. Setting
        /// message.Message decodes msg, decompressing it when needed. A malformed message throws
        /// there and the outer catch logs it, so nothing plays and lastRec is not updated.
        /// </summary>
        private static void ProcessVoicePacket(Player player, string steamid, string msg, bool isDisposal = false)
        {
            try
            {
                // Check for new connections
                if (!connections.ContainsKey(steamid))
                    CreatePlayer(player);

                var connection = connections[steamid];
                Message_VoiceData message = new Message_VoiceData();
                message.Message = msg;

                if (!player.IsLocalPlayer)
                {
                    // Handle disposal
                    if (isDisposal)
                    {
                        // Stop current playback immediately
                        connection.icon.talking = false;

                        // If we're playing audio, stop it abruptly
                        if (connection.audio && connection.audio.clip != null)
                        {
                            // Clear existing audio data
                            connection.audio.clip.SetData(new float[connection.audio.clip.samples], 0);

                            // Reset the audio source
                            connection.audio.Stop();
                            // Restarted at once because later packets write into this same looping
                            // source; with the clip zeroed, it plays silence until new data
                            // arrives.
                            connection.audio.Play();
                        }
                    }
                    else
                    {
                        connection.icon.talking = true;
                    }
                }

                // Reapplied on every packet so that OUTPUT_VOLUME changes reach every source.
                connection.audio.volume = OUTPUT_VOLUME / 100f;

                // Check if we have valid audio data to play
                if (!isDisposal && message.data != null && message.data.Length != 0)
                {
                    try
                    {
                        // Disposal packets never reach this call even though they carry silent
                        // samples; their only effect on the clip is the zeroing above.
                        message.ApplyTo(connection.audio);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"Error applying audio data: {ex.Message}, data length: {message.data?.Length}");
                    }
                }

                // Tick reads this timestamp and zeroes the source's clip after 0.25 s without a
                // packet.
                connection.lastRec = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                Debug.LogError($"Error processing voice packet: {e.Message}, msg length: {msg?.Length}");
            }
        }

        /// <summary>
        /// Drains consecutive buffered packets starting at last id + 1 and stops at the first gap;
        /// only CleanupExpiredPackets skips a gap. If the sender is no longer in the player list,
        /// the buffer is left as it is.
        /// </summary>
        private static void ProcessPendingPackets(string steamid)
        {
            if (!pendingPackets.ContainsKey(steamid) || pendingPackets[steamid].Count == 0)
                return;

            Player player = Player.PlayerList.GetPlayer(steamid);
            if (player == null)
                return;

            int nextExpectedPacket = lastReceivedPacketIds[steamid] + 1;
            bool processedAny;

            do
            {
                processedAny = false;

                if (pendingPackets[steamid].TryGetValue(nextExpectedPacket, out VoicePacket packet))
                {
                    ProcessVoicePacket(player, steamid, packet.Message, packet.IsDisposal);
                    lastReceivedPacketIds[steamid] = nextExpectedPacket;
                    pendingPackets[steamid].Remove(nextExpectedPacket);
                    nextExpectedPacket++;
                    processedAny = true;
                }
            }
            while (processedAny);
        }

        /// <summary>
        /// Each sender's buffer holds ids above its last played id, so an expired one means the gap
        /// before it has lasted longer than packetTimeout. The pass skips the gap, plays what
        /// follows, and discards every expired entry.
        /// </summary>
        public static void CleanupExpiredPackets()
        {
            DateTime now = DateTime.UtcNow;

            foreach (string steamid in pendingPackets.Keys.ToList())
            {
                // Find expired packets
                List<int> expiredPackets = pendingPackets[steamid]
                    .Where(kv => (now - kv.Value.ReceivedTime).TotalSeconds > packetTimeout)
                    .Select(kv => kv.Key)
                    .ToList();

                if (expiredPackets.Count > 0)
                {
                    // The packet awaited never came (it is played on arrival): skip past it to the
                    // first expired packet after it and play on from there
                    if (expiredPackets.Any(id => id > lastReceivedPacketIds[steamid]))
                    {
                        // Example: last id 4, with packets 6 and 7 older than packetTimeout. The
                        // last id becomes 5, the drain plays 6 and 7, and it ends at 7; later
                        // non-expired packets that follow on play as well.
                        lastReceivedPacketIds[steamid] = expiredPackets.Where(id => id > lastReceivedPacketIds[steamid]).Min() - 1;
                        ProcessPendingPackets(steamid);
                    }

                    // Remove expired packets
                    foreach (int expiredId in expiredPackets)
                    {
                        // Removing an id the drain already took out does nothing. Expired ids at
                        // or below the last id are simply discarded here.
                        pendingPackets[steamid].Remove(expiredId);
                    }
                }
            }
        }

        /// <summary>
        /// The microphone Tick wants on this call and the time the call started; it is passed by
        /// ref to StartRecording.
        /// </summary>
        private struct ListenState { public DateTime time; public string mic; };

        /// <summary>
        /// The microphone Tick wanted on the previous call. A change from it makes Tick end the old
        /// recording and start the new one.
        /// </summary>
        public static string lastMic = null;
        /// <summary>
        /// Set by Start and cleared by Stop.
        /// </summary>
        public static bool Running = false;

        /// <summary>
        /// Each call runs one step of the sending side in a fixed order: update the push-to-talk
        /// state, reconcile the recording device with micToRecord, send audio if the interval has
        /// elapsed, silence idle senders, and occasionally expire buffered packets.
        /// </summary>
        public static void Tick()
        {
            ListenState data = new ListenState();

            // Transmits while the voice_ptt keybind is held or ALWAYS_TRANSMIT is set, and never
            // while ENABLED is false.
            bool currentKeyDown = (Input.GetKey(kb.GetKeybind("voice_ptt")) || ALWAYS_TRANSMIT) && ENABLED;

            // A press within pttReleaseBuffer of the last release is not taken until the buffer
            // has run out. Audio still flows meanwhile, because the buffer keeps sending open.
            if (currentKeyDown && !isPTTKeyDown && DateTime.UtcNow > pttReleaseTime)
            {
                isPTTKeyDown = true;
                pttReleaseTime = DateTime.MaxValue; // Reset release time when key is pressed
                lastPos = Microphone.GetPosition(activeMic); // a mic kept recording (listen to myself) sends nothing from before the press

                if (SHOW_SELF_INDICATOR)
                    ShowUI(selfTalkIcon);
            }
            else if (!currentKeyDown && isPTTKeyDown)
            {
                isPTTKeyDown = false;

                // Sending continues until this time passes, so the last half second of speech
                // after release still goes out.
                pttReleaseTime = DateTime.UtcNow.AddSeconds(pttReleaseBuffer);

                if (selfTalkIcon.GetComponent<CanvasGroup>().alpha > 0f)
                    HideUI(selfTalkIcon);

                // Send a special packet to indicate end of voice transmission
                SendEmptyAudioPacket();
            }

            // Null or empty unless listenSelf is set, or the Main scene is active while the
            // push-to-talk key is held or the release buffer runs.
            data.mic = micToRecord;
            data.time = DateTime.UtcNow;

            // Handle listening state changes
            if (data.mic != lastMic)
            {
                // End previous listening
                if (!string.IsNullOrEmpty(lastMic) && Microphone.IsRecording(lastMic))
                {
                    // Send any remaining audio data before ending
                    SendRemainingAudio(lastMic);
                    // Send empty packet to indicate end of voice
                    SendEmptyAudioPacket();
                    // Ended only after the final samples and the disposal packet are sent, since
                    // SendRemainingAudio reads the position and clip of the running recording.
                    Microphone.End(lastMic);
                }

                // Start new listening
                if (!string.IsNullOrEmpty(data.mic))
                    StartRecording(ref data);
            }
            else
            {
                // Verify recording state
                if (string.IsNullOrEmpty(data.mic))
                {
                    // Nothing to record, so this only checks that activeMic is still a connected
                    // device. Otherwise it is replaced with the first device, or with none if
                    // there are no devices.
                    if (!string.IsNullOrEmpty(activeMic))
                        SetValidMicDevice(activeMic);
                }
                else if (!Microphone.IsRecording(data.mic) || !micClip)
                {
                    // The device stopped or the clip was lost while the wanted mic stayed the
                    // same, so recording restarts on it.
                    StartRecording(ref data);
                }
                else if ((data.time - lastSent).TotalMilliseconds >= sendIntervalMs && (isPTTKeyDown || DateTime.UtcNow < pttReleaseTime))
                {
                    // Sends at most once per sendIntervalMs, and only while transmitting or within
                    // the release buffer.
                    SendAudioData(data.mic);
                }
            }

            // Silence connections that stopped sending
            foreach (var connection in connections)
                if ((data.time - connection.Value.lastRec).TotalSeconds > 0.25 && connection.Value.audio && connection.Value.audio.clip != null)
                {
                    // Sources loop their clip, so without zeroing, the last received audio would
                    // repeat until the next packet.
                    connection.Value.audio.clip.SetData(new float[connection.Value.audio.clip.samples], 0);
                    if (connection.Value.icon) connection.Value.icon.talking = false;
                }

            // Runs CleanupExpiredPackets on any call whose second-of-minute differs from that of
            // lastSent.
            if (data.time.Second != lastSent.Second) // every second 
            {
                CleanupExpiredPackets();
            }
            lastMic = data.mic;
        }

        /// <summary>
        /// Sends the end-of-speech marker, a disposal packet of silence at position 0; receivers
        /// use it to clear the sender's icon and zero its clip. It needs micClip for the channel
        /// count, so nothing is sent before the mic has started once.
        /// </summary>
        private static void SendEmptyAudioPacket()
        {
            if (!ENABLED || micClip == null) return;

            try
            {
                // Create a short block of silence (128 samples per channel)
                float[] emptyData = new float[micClip.channels * 128];

                // Create voice data message with minimal data
                Message_VoiceData voice = new Message_VoiceData(emptyData, maxFrequency / SAMPLE_RATE_DIVISOR, 0, micClip.channels);

                // Send the message with disposal flag
                SendVoiceMessage(voice.Message, true);
            }
            catch (Exception ex)
            {
                Debug.LogError("Error sending empty disposal audio packet: " + ex.Message);
            }
        }

        /// <summary>
        /// Flushes samples recorded since the last send before the mic ends. It leaves lastPos
        /// unchanged; StartRecording resets it when a mic starts again.
        /// </summary>
        private static void SendRemainingAudio(string mic)
        {
            if (micClip == null) return;

            int position = Microphone.GetPosition(mic);
            if (position == lastPos) return; // No new audio

            // The clip is one second long and loops, so a position behind lastPos means the mic
            // wrapped. With 44100 samples, lastPos 44000 and position 100, this gives 100 − 44000
            // + 44100 = 200 samples, times the channel count.
            int length = (position - lastPos + (position < lastPos ? micClip.samples : 0)) * micClip.channels;

            if (length > 0)
            {
                float[] data = new float[length];
                micClip.GetData(data, lastPos);

                ApplyInputVolume(data);

                // Apply noise gate
                if (ENABLE_NOISE_GATE)
                    ApplyNoiseGate(data);

                // Create voice data message with adjusted settings
                if (ENABLED)
                {
                    Message_VoiceData voice = new Message_VoiceData(data, maxFrequency / SAMPLE_RATE_DIVISOR, lastPos, micClip.channels);
                    SendVoiceMessage(voice.Message);
                }
            }
        }

        /// <summary>
        /// Works in place, one sample at a time. With the default 0.02, a sample of 0.01 becomes 0
        /// and 0.03 is kept.
        /// </summary>
        private static void ApplyNoiseGate(float[] audioData)
        {
            if (audioData == null || audioData.Length == 0) return;

            for (int i = 0; i < audioData.Length; i++)
            {
                if (Math.Abs(audioData[i]) < NOISE_GATE_THRESHOLD)
                {
                    audioData[i] = 0f; // Zero out audio that's below the threshold
                }
            }
        }

        /// <summary>
        /// Scales samples in place by inputGain and clamps them to −1…1. A gain of exactly 1
        /// returns early, and zero samples are skipped since they stay zero.
        /// </summary>
        private static void ApplyInputVolume(float[] audioData)
        {
            if (audioData == null || audioData.Length == 0 || inputGain == 1f)
                return;

            for (int i = 0; i < audioData.Length; i++)
            {
                float sample = audioData[i];
                if (sample == 0) continue;

                // Apply volume and clamp to avoid distortion
                if (sample < 0)
                    sample = Math.Max(sample * inputGain, -1.0f);
                else
                    sample = Math.Min(sample * inputGain, 1.0f);

                audioData[i] = sample;
            }
        }

        /// <summary>
        /// Sends everything recorded since lastPos as one message, then moves lastPos to the
        /// position read at the start, so each sample is sent once. The message's pos is the
        /// starting offset in the mic clip, and receivers use it as their write offset.
        /// </summary>
        private static void SendAudioData(string mic)
        {
            int position = Microphone.GetPosition(mic);
            if (position == lastPos) return; // No new audio

            // Make sure to account for the correct number of channels
            int length = (position - lastPos + (position < lastPos ? micClip.samples : 0)) * micClip.channels;

            if (length <= 0) return;

            float[] data = new float[length];
            micClip.GetData(data, lastPos);

            ApplyInputVolume(data);

            if (ENABLE_NOISE_GATE) ApplyNoiseGate(data);

            // Stamped before sending, so the interval counts from the read even if the send fails.
            lastSent = DateTime.UtcNow;

            // Create voice data message with our adjusted settings
            Message_VoiceData voice = new Message_VoiceData(data, maxFrequency / SAMPLE_RATE_DIVISOR, lastPos, micClip.channels);

            // Send the message
            SendVoiceMessage(voice.Message);

            lastPos = position;
        }

        /// <summary>
        /// Wraps an encoded voice message in a JSON packet with the next sequence id and sends it
        /// on the unreliable channel, where packets may be lost or reordered; OnHMessage's ordering
        /// buffer handles that. Disposal packets are always sent and never compressed. Any failure
        /// is logged and the packet is dropped.
        /// </summary>
        private static void SendVoiceMessage(string messageData, bool isDisposal = false)
        {
            try
            {
                if (string.IsNullOrEmpty(messageData) && !isDisposal)
                    return;

                string finalMessage = messageData;
                bool isCompressed = false;

                // Only compress audio payloads if compression is enabled
                if (COMPRESSION_LEVEL > 0 && !string.IsNullOrEmpty(messageData) && !isDisposal)
                {
                    try
                    {
                        // Compress the message
                        string compressedMessage = CompressString(messageData, COMPRESSION_LEVEL);

                        // Only use compression if it actually reduces size
                        if (compressedMessage.Length < messageData.Length)
                        {
                            // Compared as text because Base64 grows the gzip bytes by a third:
                            // 1000 bytes that compress to 800 become 1068 characters, so the
                            // original is sent.
                            finalMessage = compressedMessage;
                            isCompressed = true;
                        }
                    }
                    catch (Exception compressEx)
                    {
                        Debug.LogError("Compression failed: " + compressEx.Message + ", sending uncompressed");
                        // Fall back to uncompressed if compression fails
                        finalMessage = messageData;
                        isCompressed = false;
                    }
                }

                // Create a packet with message and metadata
                var packet = new
                {
                    packetId = outgoingPacketId++,
                    msg = finalMessage,
                    isDisposal,
                    compressed = isCompressed
                };

                // Serialize and send the packet
                string serializedPacket = JsonConvert.SerializeObject(packet);
                // packetId, msg, isDisposal and compressed are the field names OnHMessage reads.
                ClientMessageHandler.SendMessage("voicechat_raw", serializedPacket, Channel.Unreliable);
            }
            catch (Exception ex)
            {
                Debug.LogError("Error sending voice message: " + ex.Message);
            }
        }

        /// <summary>
        /// Gzips the one-byte-per-character form of the text and returns it as Base64. The input
        /// comes back unchanged when it is empty, when compression does not shrink it, or when
        /// compression throws. Level 1 and below use Fastest; 2 and 3 use Optimal.
        /// </summary>
        private static string CompressString(string input, int compressionLevel)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            try
            {
                byte[] inputBytes = StringToByteArray(input);

                using (MemoryStream output = new MemoryStream())
                {
                    CompressionLevel cl = compressionLevel <= 1 ? CompressionLevel.Fastest : CompressionLevel.Optimal;

                    using (GZipStream gzip = new GZipStream(output, cl))
                    {
                        gzip.Write(inputBytes, 0, inputBytes.Length);
                    }

                    byte[] compressedBytes = output.ToArray();

                    // Check if compression actually reduced size. If not, return the original string.
                    // This prevents sending larger messages and helps avoid issues with already-compressed input.
                    if (compressedBytes.Length >= inputBytes.Length)
                    {
                        return input;
                    }

                    // Only convert to Base64 if compression was beneficial
                    return Convert.ToBase64String(compressedBytes);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Error compressing data: " + ex.Message);
                // Return original on error
                return input;
            }
        }

        /// <summary>
        /// Reverses CompressString. Anything that is not Base64 of gzip data is returned unchanged,
        /// so it can be given text that was never compressed. The output uses the same
        /// one-character-per-byte form that Message_VoiceData decodes.
        /// </summary>
        public static string DecompressString(string compressedInput)
        {
            if (string.IsNullOrEmpty(compressedInput))
                return compressedInput;

            try
            {
                byte[] compressedBytes;
                try
                {
                    compressedBytes = Convert.FromBase64String(compressedInput);
                }
                catch (FormatException)
                {
                    // If not valid Base64 , it's possibly already decompressed or not compressed
                    Debug.LogWarning("Input is not valid Base64, returning original");
                    return compressedInput;
                }

                // Verify we have sufficient data and proper gzip signature
                if (compressedBytes.Length < 4)
                {
                    return compressedInput;
                }

                // Check for gzip magic bytes (1F 8B) and compression method (08 for deflate)
                // If not a valid gzip, it's already decompressed
                if (!(compressedBytes[0] == 0x1F && compressedBytes[1] == 0x8B && compressedBytes[2] == 0x08))
                {
                    return compressedInput;
                }

                using (MemoryStream input = new MemoryStream(compressedBytes))
                using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    // Reads in 4096-byte chunks until the gzip stream reports no more data, since
                    // the decompressed size is not known in advance.
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    while ((bytesRead = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, bytesRead);
                    }

                    return ByteArrayToString(output.ToArray());
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to decompress voice data: " + ex.Message);
                // Return the original input on decompression failure
                return compressedInput;
            }
        }

        /// <summary>
        /// Per-sender playback state. CreatePlayer fills it under PlayerCode, and
        /// ProcessVoicePacket looks it up by the packet's steamid.
        /// </summary>
        private static Dictionary<string, Connection> connections = new Dictionary<string, Connection>();

        /// <summary>
        /// Returns true if mic is a connected device. Otherwise it switches activeMic to the first
        /// device, or to empty when there are none, and returns false so the caller does not start
        /// recording this time. A later Tick picks up the changed activeMic.
        /// </summary>
        internal static bool SetValidMicDevice(string mic)
        {
            if (Microphone.devices.Contains(mic))
                return true;

            if (Microphone.devices.Length != 0)
                activeMic = Microphone.devices[0];
            else
                activeMic = "";
            return false;
        }

        /// <summary>
        /// Starts the wanted device at its maximum rate divided by SAMPLE_RATE_DIVISOR and resets
        /// the read position. Setting lastSent to the start time delays the first send by one
        /// interval.
        /// </summary>
        private static void StartRecording(ref ListenState state)
        {
            lastSent = state.time;

            if (SetValidMicDevice(state.mic))
            {
                Microphone.GetDeviceCaps(state.mic, out _, out maxFrequency);
                if (maxFrequency == 0) maxFrequency = 44100; // zero: the device takes any rate

                int sampleRate = maxFrequency / SAMPLE_RATE_DIVISOR;
                int channels = OPTIMIZE_MONO ? 1 : 2;

                // Records into a looping one-second buffer; both send methods handle the position
                // wrapping round.
                micClip = Microphone.Start(state.mic, true, 1, sampleRate);
                lastPos = 0;
            }
        }

        /// <summary>
        /// The AudioSource overload also instantiates a talk icon carrying SDSTalkIcon under the
        /// player, which GetComponentInChildren below can then find. The local player's connection
        /// keeps no icon, and the code that touches icons skips it.
        /// </summary>
        public static void CreatePlayer(Player player)
        {
            connections[player.PlayerCode] = new Connection
            {
                audio = CreatePlayer(player.transform, player.PlayerCode),
                lastRec = DateTime.UtcNow
            };

            if (!player.IsLocalPlayer)
                connections[player.PlayerCode].icon = player.GetComponentInChildren<SDSTalkIcon>();
        }

        /// <summary>
        /// Creates a looping, already-playing voice source under the given transform, using the
        /// current volume and chat-mode distances, and adds a talk icon beside it.
        /// </summary>
        public static AudioSource CreatePlayer(Transform parent, string name)
        {
            GameObject voiceObject = new GameObject(name);
            voiceObject.transform.SetParent(parent, false);

            AudioSource source = voiceObject.AddComponent<AudioSource>();
            source.loop = true;
            source.volume = OUTPUT_VOLUME / 100f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.spatialBlend = PROXIMITYBASED ? 1f : 0f;
            source.maxDistance = PROXIMITYBASED ? 10f : float.MaxValue;
            source.minDistance = PROXIMITYBASED ? 5f : 1f;
            // A 44100-sample, mono, 44100 Hz placeholder; Message_VoiceData.ApplyTo replaces it
            // when incoming voice has a different rate or channel count.
            source.clip = AudioClip.Create("voice_initial", 44100, 1, 44100, false);
            source.Play(); // voice in this clip's own format is written into it without a new Play

            var talkIcon = UnityEngine.Object.Instantiate(otherTalkIcon, Vector3.zero, Quaternion.identity, parent);
            talkIcon.AddComponent<SDSTalkIcon>();

            return source;
        }

        /// <summary>
        /// Maps each byte to the character with the same code from 0 to 255, so StringToByteArray
        /// restores the bytes exactly. Null or empty input gives an empty string.
        /// </summary>
        public static unsafe string ByteArrayToString(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return string.Empty;

            // Create string of exact required length
            string result = new string('\0', bytes.Length);

            // Copy bytes to string memory
            fixed (char* pStr = result)
            fixed (byte* pByte = bytes)
            {
                for (int i = 0; i < bytes.Length; i++)
                    pStr[i] = (char)pByte[i];
            }

            return result;
        }

        /// <summary>
        /// Keeps only the low byte of each character, which is the reverse of ByteArrayToString for
        /// characters 0–255. Null or empty input gives an empty array.
        /// </summary>
        public static unsafe byte[] StringToByteArray(string str)
        {
            if (string.IsNullOrEmpty(str))
                return Array.Empty<byte>();

            // Create byte array of exact required length
            byte[] result = new byte[str.Length];

            // Copy string chars to byte array
            fixed (byte* pByte = result)
            fixed (char* pStr = str)
            {
                for (int i = 0; i < str.Length; i++)
                    pByte[i] = (byte)pStr[i];
            }

            return result;
        }
    }

    /// <summary>
    /// Shows a speaking indicator above a remote player's head. It is hidden while talking is false
    /// or others' indicators are off, and fades with distance from the main camera until it
    /// disappears past maxDistance.
    /// </summary>
    public class SDSTalkIcon : MonoBehaviour
    {
        private CanvasGroup icon;
        private Transform target;
        private float maxDistance = 10f;
        public bool talking = false;

        private void Start()
        {
            // Follows the named head bone found under the parent object, and fades the CanvasGroup
            // found among its children.
            target = FindGOByName(transform.parent.gameObject, "mixamorig:HeadTop_End").transform;
            icon = GetComponentInChildren<CanvasGroup>();
        }

        private void Update()
        {
            if (!icon || !target)
                return;

            if (!talking || !VoiceChat.SHOW_OTHERS_INDICATOR)
            {
                icon.alpha = 0f;
                return;
            }

            if (target) transform.position = target.position;

            float distance = Vector3.Distance(Camera.main.transform.position, transform.position);

            if (distance > maxDistance)
            {
                icon.alpha = 0f;
                return;
            }

            // At 4 units, the alpha is 1 − 4/10 = 0.6; at 10 it reaches 0.
            icon.alpha = talking ? Mathf.Clamp01(1f - (distance / maxDistance)) : 0f;

            transform.LookAt(Camera.main.transform.position);
            // Keeps only the yaw, so the icon faces the camera but stays upright.
            transform.rotation = Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0);
        }
    }

    /// <summary>
    /// Playback state for one sender: its looping source, when its last packet was played, and its
    /// talk icon, if any.
    /// </summary>
    internal class Connection
    {
        public AudioSource audio;

        /// <summary>
        /// Tick zeroes the source's clip once this is more than 0.25 s old.
        /// </summary>
        public DateTime lastRec; // last recieved time

        public SDSTalkIcon icon;
    }

    /// <summary>
    /// The voice wire format: a 16-byte header of frequency, clip position, channel count and
    /// sample count, followed by the samples as 4-byte floats. The whole buffer travels as a string
    /// of one character per byte.
    /// </summary>
    public class Message_VoiceData
    {
        public float[] data;

        public int frequency, pos, channels;

        public string Message
        {
            get
            {
                // Sized for the header plus four bytes per float; 200 samples give 816 bytes and
                // an 816-character string.
                byte[] bytes = new byte[16 + data.Length * 4];
                
                ExtensionMethods.Bytes(frequency).CopyTo(bytes, 0);
                ExtensionMethods.Bytes(pos).CopyTo(bytes, 4);
                ExtensionMethods.Bytes(channels).CopyTo(bytes, 8);
                ExtensionMethods.Bytes(data.Length).CopyTo(bytes, 12);
                // Copies the floats as raw bytes in the machine's byte order.
                Buffer.BlockCopy(data, 0, bytes, 16, data.Length * 4);

                return VoiceChat.ByteArrayToString(bytes);
            }
            set
            {
                byte[] allBytes = VoiceChat.StringToByteArray(value);
                // Text with either of two fixed prefixes goes through DecompressString first,
                // which returns it unchanged if it is not Base64 of gzip data.
                if (value.StartsWith("eJzT") || value.StartsWith("H4sI"))
                {
                    value = VoiceChat.DecompressString(value);
                    allBytes = VoiceChat.StringToByteArray(value); // Re-convert to bytes after decompression
                }

                if (allBytes.Length < 16)
                    throw new InvalidDataException("Voice data message is too short.");

                frequency = ExtensionMethods.Integer(allBytes, 0);
                pos = ExtensionMethods.Integer(allBytes, 4);
                channels = ExtensionMethods.Integer(allBytes, 8);

                int sampleCount = ExtensionMethods.Integer(allBytes, 12);
                // The count must fit in the bytes after the header, so an 816-byte buffer allows
                // at most (816 − 16) / 4 = 200 samples. A negative count is rejected as well.
                if (sampleCount < 0 || sampleCount > (allBytes.Length - 16) / 4)
                    throw new InvalidDataException("Voice data length does not match the message size.");

                data = new float[sampleCount];
                Buffer.BlockCopy(allBytes, 16, data, 0, data.Length * 4);
            }
        }

        public Message_VoiceData() { }

        public Message_VoiceData(float[] Data, int Frequency, int Position, int Channels)
        {
            data = Data;
            frequency = Frequency;
            pos = Position;
            channels = Channels;
        }

        /// <summary>
        /// A clip of frequency × channels samples in the message's own format.
        /// </summary>
        public AudioClip Create() => AudioClip.Create("voice", frequency * channels, channels, frequency, false);

        /// <summary>
        /// Data longer than the clip's sample count is dropped. Otherwise the received gain is
        /// applied and the samples are written at pos.
        /// </summary>
        public void ApplyTo(AudioClip clip)
        {
            if (data.Length > clip.samples)
                return;

            // Scales received samples in place and clamps them to −1…1. A gain of 0 skips the loop
            // and leaves the samples as sent.
            if (receiveGain != 0f)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    float sample = data[i];
                    if (sample == 0) continue;

                    if (sample < 0)
                        sample = Math.Max(sample * receiveGain, -1.0f);
                    else
                        sample = Math.Min(sample * receiveGain, 1.0f);

                    data[i] = sample;
                }
            }

            // Written at the offset the sender read from in its own mic clip.
            clip.SetData(data, pos);
        }

        /// <summary>
        /// Keeps the source's clip if it already matches the message's frequency and channel count.
        /// Otherwise it destroys the old clip, creates one in the new format and restarts playback,
        /// then writes the data either way.
        /// </summary>
        public void ApplyTo(AudioSource audio)
        {
            AudioClip clip;
            if (audio.clip == null || audio.clip.frequency != frequency || audio.clip.channels != channels)
            {
                if (audio.clip != null) UnityEngine.Object.Destroy(audio.clip);
                clip = Create();
                audio.clip = clip;

                // Playback starts at the first write offset, so the new data plays at once.
                audio.timeSamples = pos;
                audio.volume = OUTPUT_VOLUME / 100f;
                audio.Play();
            }
            else clip = audio.clip;
            ApplyTo(clip);
        }
    }
}
