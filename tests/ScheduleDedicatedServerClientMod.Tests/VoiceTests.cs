/*
 * Tests voice chat on both sides. Sent audio comes from a WAV file used as the microphone, goes
 * out while X is held, and leaves as voicechat_raw messages. Received voicechat_data messages are
 * reordered per sender and written into an AudioSource clip. Receive-side tests build a remote
 * Player with a fixed code, feed packets straight into VoiceChat.OnHMessage and read back the
 * clip's first sample. Send-side tests patch ClientMessageHandler.SendMessage with Harmony so
 * outgoing packets are captured instead of sent. VoiceChat state is static, so Dispose undoes
 * every setting, the patch, any hosted session and the remote player.
 */
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ScheduleDedicatedServerClientMod.Tests
{
    public class VoiceTests : GameTest
    {
        /// <summary>
        /// The remote player's PlayerCode. It is also the steamid in received messages and the name
        /// of the child that holds the player's AudioSource.
        /// </summary>
        const string Code = "76561190000000042";
        /// <summary>
        /// Static because the Harmony prefix Capture is static.
        /// </summary>
        static readonly List<JObject> Sent = new List<JObject>();
        readonly Harmony harmony = new Harmony("voice-tests");

        /// <summary>A 16-bit PCM mono WAV file of one second, as the stand-in microphone plays it.</summary>
        string Wav(string name, int rate, Func<int, float> sample)
        {
            string path = Path.Combine(Dir, name);
            using var w = new BinaryWriter(File.Create(path));
            // RIFF header for 16-bit mono PCM. The RIFF size is 36 header bytes plus 2 bytes per
            // sample, so rate 8000 gives 16036. Format 1 is PCM with 1 channel.
            w.Write("RIFF"u8); w.Write(36 + rate * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            // Byte rate is rate*2, block align 2 and 16 bits per sample. The data chunk of rate*2
            // bytes holds exactly one second.
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(rate * 2);
            // Samples in -1..1 are scaled by 32767 and truncated, so .25 is written as 8191.
            for (int i = 0; i < rate; i++) w.Write((short)(sample(i) * 32767));
            return path;
        }

        static void UseMic(string wav)
        {
            Microphone.WavPath = wav;
            // Selects microphone 0 again after changing the path, so the new file is the one
            // played.
            VoiceChat.UpdateMicrophone(0);
        }

        public override void Dispose()
        {
            using (OnMainThread())
            {
                // Releases X if a test left it held, so the next test does not start talking.
                if (Input.GetKey(KeyCode.X)) Input.Release(KeyCode.X);
                Frames(2);
                // Removes only this instance's patches, identified by its Harmony id.
                harmony.UnpatchAll(harmony.Id);
                // Stops the client and then the server of any session a test hosted.
                if (FishNet.InstanceFinder.IsServer)
                {
                    FishNet.InstanceFinder.NetworkManager.ClientManager.StopConnection();
                    FishNet.InstanceFinder.NetworkManager.ServerManager.StopConnection(true);
                }
                Player.PlayerList.RemoveAll(p => p.PlayerCode == Code);
                VoiceChat.listenSelf = VoiceChat.ALWAYS_TRANSMIT = VoiceChat.ENABLE_NOISE_GATE = VoiceChat.isPTTKeyDown = false;
                VoiceChat.UpdateInputVolume(100);
                VoiceChat.pttReleaseTime = DateTime.MinValue;
                Microphone.WavPath = null;
                VoiceChat.activeMic = "";
            }
            base.Dispose();
        }

        [Fact]
        public void HeldKeySendsVoiceThroughTheHostToTheClientsSource()
        {
            using var main = OnMainThread();
            UseMic(Wav("tone.wav", 8000, i => .25f * MathF.Sin(i * .35f)));
            VoiceChat.listenSelf = true;
            // Hosts on port 38611, so the local voice travels through the host and back.
            // listenSelf makes it playable on the local player's own source.
            Game.GameBoot.Host(38611);
            Assert.True(EngineLoop.RunUntil(() => ScheduleOne.Persistence.LoadManager.Instance.IsGameLoaded));

            Input.Hold(KeyCode.X);
            Assert.True(EngineLoop.RunUntil(() => Player.Local.transform.Find(Player.Local.PlayerCode) != null));
            AudioSource source = Player.Local.transform.Find(Player.Local.PlayerCode).GetComponent<AudioSource>();
            // The source appears as a child named by the local PlayerCode once voice arrives. More
            // than 1000 samples heard shows that real audio went through.
            Assert.True(EngineLoop.RunUntil(() => source.SamplesHeard > 1000));
            Assert.True(DalviraServerMenu.selfTalkIcon.alpha > 0f);

            Input.Release(KeyCode.X);
            // Once X is released, the talk icon fades to alpha 0.
            Assert.True(EngineLoop.RunUntil(() => DalviraServerMenu.selfTalkIcon.alpha <= 0f));
        }

        static Player Remote()
        {
            var go = new GameObject("Player (Remote)");
            // Gives the player a mixamorig:HeadTop_End child, then calls OnStartClient by hand in
            // place of the network.
            new GameObject("mixamorig:HeadTop_End").transform.SetParent(go.transform, false);
            Player player = go.AddComponent<Player>();
            player.PlayerCode = Code;
            player.OnStartClient();
            return player;
        }

        /// <summary>A relayed packet from the remote player, whose one sample lands at the start of his clip.</summary>
        static void Receive(int id, float value, bool disposal = false)
        {
            // One sample per packet at 44100 Hz. The JSON carries steamid, msg, packetId and
            // isDisposal under the voicechat_data command.
            string msg = new Message_VoiceData(new[] { value }, 44100, 0, 1).Message;
            VoiceChat.OnHMessage("voicechat_data", JsonConvert.SerializeObject(new { steamid = Code, msg, packetId = id, isDisposal = disposal }));
        }

        static float Heard(Player player)
        {
            var data = new float[1];
            // Each played packet's single sample lands at index 0, so this returns the sample of
            // the last packet played.
            player.transform.Find(Code).GetComponent<AudioSource>().clip.GetData(data, 0);
            return data[0];
        }

        [Fact]
        public void PacketsPlayInOrder()
        {
            using var main = OnMainThread();
            Player player = Remote();
            Receive(0, .1f);
            Receive(2, .3f);
            Assert.Equal(.1f, Heard(player)); // early: buffered
            Receive(1, .2f);
            Assert.Equal(.3f, Heard(player)); // the gap filled: 1, then 2
            Receive(1, .9f);
            Assert.Equal(.3f, Heard(player)); // old: dropped
            Receive(9, .5f);
            Assert.Equal(.5f, Heard(player)); // far ahead: the sequence restarts there
            // 8 is behind the sequence that restarted at 9, so it is dropped.
            Receive(8, .9f);
            Assert.Equal(.5f, Heard(player));
        }

        [Fact]
        public void ExpiredPacketsAreSkipped()
        {
            using var main = OnMainThread();
            Player player = Remote();
            Receive(0, .1f);
            Receive(2, .3f);
            // Reaches the private pendingPackets map and makes every buffered packet 4 s older.
            // CleanupExpiredPackets then treats them as expired without the test having to wait.
            var pending = (Dictionary<string, SortedDictionary<int, VoiceChat.VoicePacket>>)typeof(VoiceChat)
                .GetField("pendingPackets", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (VoiceChat.VoicePacket packet in pending[Code].Values) packet.ReceivedTime = packet.ReceivedTime.AddSeconds(-4);
            VoiceChat.CleanupExpiredPackets();
            Assert.Equal(.3f, Heard(player)); // 1 never came: 2 is played
            Receive(1, .2f);
            Assert.Equal(.3f, Heard(player)); // too late: dropped
        }

        [Fact]
        public void DisposalSilencesAndLeavingClearsThePlayer()
        {
            using var main = OnMainThread();
            Player player = Remote();
            Receive(0, .1f);
            SDSTalkIcon icon = player.GetComponentInChildren<SDSTalkIcon>();
            // A packet with audio marks the player's talk icon as talking. A disposal packet
            // clears it and leaves the clip silent at 0.
            Assert.True(icon.talking);
            Receive(1, .1f, disposal: true);
            Assert.False(icon.talking);
            Assert.Equal(0f, Heard(player));

            // 3 is buffered because 2 is missing. OnStopClient destroys the source, and Unity's ==
            // reports a destroyed object as null.
            Receive(3, .2f);
            Transform source = player.transform.Find(Code);
            player.OnStopClient();
            Assert.True(source == null);
            player.OnStartClient();
            Receive(0, .4f); // played: the old sequence and the buffered packet are forgotten
            Assert.Equal(.4f, Heard(player));
            // After the restart at 0, 3 is early again, so it is buffered rather than played.
            Receive(3, .2f);
            Assert.Equal(.4f, Heard(player));
        }

        static bool Capture(string command, string data)
        {
            // Returning false from a Harmony prefix skips the real SendMessage, so nothing leaves
            // the client; only voicechat_raw payloads are kept.
            if (command == "voicechat_raw") Sent.Add(JObject.Parse(data));
            return false;
        }

        /// <summary>Holds the push-to-talk key in the Main scene until a few packets are sent, and gives them.</summary>
        List<JObject> Talk(string wav)
        {
            // Patches once per test instance. Later calls reuse the patch and only reload Main
            // when needed and swap the microphone.
            if (!harmony.GetPatchedMethods().Any())
                harmony.Patch(AccessTools.Method(typeof(ClientMessageHandler), nameof(ClientMessageHandler.SendMessage)), new HarmonyMethod(typeof(VoiceTests), nameof(Capture)));
            if (SceneManager.GetActiveScene().name != "Main") SceneManager.LoadScene("Main");
            if (wav != null) UseMic(wav);
            Sent.Clear();
            Input.Hold(KeyCode.X);
            // Waits for at least four packets and returns a copy, because Sent keeps growing while
            // X stays held.
            Assert.True(EngineLoop.RunUntil(() => Sent.Count >= 4));
            return Sent.ToList();
        }

        /// <summary>
        /// Turns a captured msg back into samples through Message_VoiceData, compressed or not.
        /// </summary>
        static float[] Samples(JObject packet) => new Message_VoiceData { Message = (string)packet["msg"] }.data;

        [Fact]
        public void CompressionIsUsedOnlyWhenSmaller()
        {
            using var main = OnMainThread();
            foreach (JObject packet in Talk(Wav("silence.wav", 100, i => 0f)))
            {
                // One second of silence is sent compressed, with the compressed text's prefix, and
                // decodes to zeros.
                Assert.True((bool)packet["compressed"]);
                Assert.StartsWith("H4sI", (string)packet["msg"]);
                Assert.All(Samples(packet), s => Assert.Equal(0f, s));
            }
            var random = new Random(1);
            VoiceChat.UpdateInputVolume(37); // scaled, the samples fill whole floats, which don't compress
            // Seeded noise so the run repeats exactly. It is sent uncompressed and decodes to
            // samples that are not zero.
            foreach (JObject packet in Talk(Wav("noise.wav", 44100, i => random.NextSingle() * 2 - 1)))
            {
                Assert.False((bool)packet["compressed"]);
                Assert.Contains(Samples(packet), s => s != 0f);
            }
        }

        [Fact]
        public void InputVolumeScalesAndTheNoiseGateMutesQuietSamples()
        {
            using var main = OnMainThread();
            string wav = Wav("levels.wav", 100, i => i % 2 == 0 ? .25f : -.05f);
            float[] loud = Talk(wav).SelectMany(Samples).ToArray();
            // Volume 100 passes samples unchanged, within 3 decimal places.
            Assert.Equal(.25f, loud.Max(), 3); // 100 keeps the level
            Assert.Equal(-.05f, loud.Min(), 3);

            VoiceChat.UpdateInputVolume(50);
            VoiceChat.ENABLE_NOISE_GATE = true;
            VoiceChat.NOISE_GATE_THRESHOLD = .1f;
            float[] gated = Talk(wav).SelectMany(Samples).ToArray();
            // At volume 50, .25 becomes .125, which stays above the 0.1 gate. -.05, or -.025 once
            // halved, is under the gate and becomes 0.
            Assert.Equal(.125f, gated.Max(), 3);
            Assert.Equal(0f, gated.Min(), 3);
        }

        [Fact]
        public void ListeningToMyselfSendsNothingFromBeforeThePress()
        {
            using var main = OnMainThread();
            VoiceChat.listenSelf = true;
            SceneManager.LoadScene("Main");
            // The microphone runs for 0.6 s before X is pressed. The first packet then holds less
            // than a fifth of maxFrequency samples, so the audio recorded before the press is not
            // sent.
            UseMic(Wav("talk.wav", 8000, i => .25f));
            EngineLoop.RunUntil(() => false, .6f);
            Assert.True(Samples(Talk(null)[0]).Length < VoiceChat.maxFrequency / 5);
        }
    }
}
