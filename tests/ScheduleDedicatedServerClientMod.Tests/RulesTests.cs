/*
 * Unit checks for the mod's helpers and server message handlers. They cover the PlayerPrefs-backed
 * server history, rich-text stripping, version comparison and game-clock formatting. They cover
 * the voice message encoding and its compressed form, and the teleport, console-access and
 * auth-ticket server commands. They also cover how plugin parameters given as strings or JSON
 * become typed values matched to method parameters. Tests that touch Unity objects run on the main
 * thread.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using FishNet.Connection;
using Newtonsoft.Json.Linq;
using ScheduleOne.PlayerScripts;
using ScheduleOne.UI.Settings;
using UnityEngine;
using Xunit;

namespace ScheduleDedicatedServerClientMod.Tests
{
    /// <summary>
    /// History lives in PlayerPrefs. Re-adding an address refreshes its entry instead of
    /// duplicating it, and removing or clearing updates the stored list.
    /// </summary>
    public class ServerHistoryTests : TestEnv
    {
        [Fact]
        public void AddRefreshRemoveClear()
        {
            using var main = OnMainThread();
            ServerHistory.AddToHistory("a.example:1");
            ServerHistory.AddToHistory("b.example:2");
            DateTime first = ServerHistory.GetHistory()[0].lastPlayed;
            // The pause makes sure the refreshed lastPlayed is measurably later than the first
            // one.
            Thread.Sleep(20);
            ServerHistory.AddToHistory("a.example:1");
            var history = ServerHistory.GetHistory();
            // Re-adding a.example:1 keeps a single entry for it, puts it first again and updates
            // its time.
            Assert.Equal(new[] { "a.example:1", "b.example:2" }, history.Select(h => h.ip_port));
            Assert.True(history[0].lastPlayed > first);

            ServerHistory.RemoveFromHistory("a.example:1");
            Assert.Equal("b.example:2", Assert.Single(ServerHistory.GetHistory()).ip_port);
            ServerHistory.ClearHistory();
            Assert.Empty(ServerHistory.GetHistory());
        }

        [Fact]
        public void UnreadableJsonGivesEmptyHistory()
        {
            using var main = OnMainThread();
            // Malformed stored JSON yields an empty history rather than an exception.
            PlayerPrefs.SetString("SDS_ServerHistory", "{not json");
            Assert.Empty(ServerHistory.GetHistory());
        }
    }

    public class TextAndVersionTests
    {
        [Fact]
        public void StripRichTextRemovesTags()
        {
            // Tags are removed and the text between them kept; null passes through as null.
            Assert.Equal("My Server", DalviraServerMenu.StripRichText("<b>My</b> <color=#fff>Server</color>"));
            Assert.Null(DalviraServerMenu.StripRichText(null));
        }

        [Theory]
        [InlineData("1.0.0", "1.0.1", true)]
        [InlineData("1.2.0", "1.10.0", true)]
        [InlineData("1.0.0", "1.0.0", false)]
        [InlineData("2.0.0", "1.9.9", false)]
        [InlineData("1.0.0", "not a version", false)]
        [InlineData("", "1.0.0", false)]
        public void IsVersionNewer(string current, string latest, bool newer) => Assert.Equal(newer, ModUpdater.IsVersionNewer(current, latest));

        [Fact]
        public void FormattedTimeIsTheGameClock()
        {
            // time is read as HHMM on a 12-hour clock: 1330 gives 1:30 PM, and 5 is 00:05, shown
            // as 12:05 AM.
            Assert.Equal("1:30 PM", new ServerData { time = 1330 }.FormattedTime);
            Assert.Equal("12:05 AM", new ServerData { time = 5 }.FormattedTime);
        }
    }

    public class VoiceDataTests
    {
        [Fact]
        public void MessageRoundTrip()
        {
            // Arguments are samples, frequency, position and channels. Message is their string
            // encoding, and assigning Message parses it back into the same fields and samples.
            var sent = new Message_VoiceData(new[] { 0.5f, -0.25f, 0f, 1f }, 22050, 300, 1);
            var received = new Message_VoiceData { Message = sent.Message };
            Assert.Equal((22050, 300, 1), (received.frequency, received.pos, received.channels));
            Assert.Equal(sent.data, received.data);
        }

        [Fact]
        public void ShortOrMismatchedMessageThrows()
        {
            // Input too short for the 16-byte header throws, and so does a header whose sample
            // count at offset 12 promises more samples than the data carries.
            Assert.Throws<InvalidDataException>(() => new Message_VoiceData { Message = "short" });
            byte[] header = new byte[16];
            BitConverter.GetBytes(10).CopyTo(header, 12); // says 10 samples, carries none
            Assert.Throws<InvalidDataException>(() => new Message_VoiceData { Message = VoiceChat.ByteArrayToString(header) });
        }

        [Fact]
        public void CompressionRoundTrip()
        {
            string message = new Message_VoiceData(new float[2000], 22050, 0, 1).Message;
            var compress = typeof(VoiceChat).GetMethod("CompressString", BindingFlags.NonPublic | BindingFlags.Static);
            // The private CompressString is reached by reflection. Two thousand zero samples must
            // shrink, decompress back to the same text, and be accepted by the Message setter
            // directly in their compressed form.
            string compressed = (string)compress.Invoke(null, new object[] { message, 2 });
            Assert.StartsWith("H4sI", compressed);
            Assert.True(compressed.Length < message.Length);
            Assert.Equal(message, VoiceChat.DecompressString(compressed));
            Assert.Equal(2000, new Message_VoiceData { Message = compressed }.data.Length);
        }
    }

    public class ServerCommandTests : TestEnv
    {
        [Fact]
        public void TeleportUsesThousandths()
        {
            using var main = OnMainThread();
            var player = new GameObject("Player").AddComponent<Player>();
            Player.Local = player;
            // Coordinates are integers in thousandths: 1500,-2000,250 moves the player to (1.5,
            // -2, 0.25). A message with only two parts leaves the position unchanged, and a
            // decimal part throws FormatException.
            ServerManager.OnHMessage("teleport", "1500,-2000,250");
            Assert.Equal(new Vector3(1.5f, -2f, 0.25f), player.transform.position);
            ServerManager.OnHMessage("teleport", "1,2");
            Assert.Equal(new Vector3(1.5f, -2f, 0.25f), player.transform.position);
            Assert.Throws<FormatException>(() => ServerManager.OnHMessage("teleport", "1.5,2,3"));
            Player.Local = null;
        }

        [Fact]
        public void ConsoleAccessSetsFlagAndBlocker()
        {
            using var main = OnMainThread();
            var go = new GameObject("Settings");
            go.SetActive(false);
            var window = go.AddComponent<GameSettingsWindow>();
            window.Blocker = new GameObject("Blocker");
            // The value is parsed as a bool ignoring case. Allowing console access hides the
            // settings window's Blocker, denying shows it again, and anything other than true or
            // false throws FormatException.
            ServerManager.OnHMessage("console_access", "True");
            Assert.True(ServerManager.IS_CONSOLE_ALLOWED);
            Assert.False(window.Blocker.activeSelf);
            ServerManager.OnHMessage("console_access", "false");
            Assert.False(ServerManager.IS_CONSOLE_ALLOWED);
            Assert.True(window.Blocker.activeSelf);
            Assert.Throws<FormatException>(() => ServerManager.OnHMessage("console_access", "yes"));
        }

        [Fact]
        public void AuthTicketIsLowercaseHexOfTheTicket()
        {
            using var main = OnMainThread();
            // The ticket comes back as lowercase hex, two digits per byte. Decoded, it begins with
            // the ASCII tag "STKT" and holds the local Steam ID as a UInt64 at offset 8.
            string hex = ServerManager.GetSteamAuthTicket();
            Assert.Matches("^([0-9a-f]{2})+$", hex);
            byte[] ticket = Convert.FromHexString(hex);
            Assert.Equal("STKT", Encoding.ASCII.GetString(ticket, 0, 4));
            Assert.Equal(Steamworks.SteamUser.GetSteamID().m_SteamID, BitConverter.ToUInt64(ticket, 8));
        }
    }

    public class PluginConversionTests
    {
        [Fact]
        public void StringsBecomeTypedValues()
        {
            // Strings become bool, int, float, a Vector3 from three comma parts or a Color from
            // four, and anything else stays a string. Null stays null, a null array gives an empty
            // result, and a number too large for int becomes long.
            object[] values = PluginAPIExtensions.ConvertStringParameters(new[] { "true", "42", "1.5", "1,2,3", "1,0,0,0.5", "text", null });
            Assert.Equal(true, values[0]);
            Assert.Equal(42, values[1]);
            Assert.Equal(1.5f, values[2]);
            Assert.Equal(new Vector3(1, 2, 3), values[3]);
            Assert.Equal(new Color(1, 0, 0, 0.5f), values[4]);
            Assert.Equal("text", values[5]);
            Assert.Null(values[6]);
            Assert.Empty(PluginAPIExtensions.ConvertStringParameters(null));
            Assert.Equal(76561198000000001L, PluginAPIExtensions.ConvertStringToTypedValue("76561198000000001"));

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under de-DE, where the comma is the decimal separator, "0.5" still parses as 0.5 and
            // commas still split vector parts, so parsing does not follow the current culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal(0.5f, PluginAPIExtensions.ConvertStringToTypedValue("0.5"));
                Assert.Equal(new Vector3(1.5f, 2, 3), PluginAPIExtensions.ConvertStringToTypedValue("1.5,2,3"));
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        static void Target(int count, KeyCode key, Vector2 at) { }

        [Fact]
        public void ParametersMatchOrGiveNull()
        {
            var parameters = typeof(PluginConversionTests).GetMethod(nameof(Target), BindingFlags.NonPublic | BindingFlags.Static).GetParameters();
            // Values are converted to the target's parameter types: long 3 becomes int, "escape"
            // becomes KeyCode.Escape ignoring case, and a Vector3 becomes a Vector2 by dropping z.
            // A wrong argument count, or null for the int parameter, gives null.
            object[] matched = PluginAPIExtensions.TryMatchParameterTypes(parameters, new object[] { 3L, "escape", new Vector3(1, 2, 3) });
            Assert.Equal(3, matched[0]);
            Assert.Equal(KeyCode.Escape, matched[1]);
            Assert.Equal(new Vector2(1, 2).ToString(), matched[2].ToString());
            Assert.Null(PluginAPIExtensions.TryMatchParameterTypes(parameters, new object[] { 3 }));
            Assert.Null(PluginAPIExtensions.TryMatchParameterTypes(parameters, new object[] { null, "escape", Vector3.zero }));
        }

        [Fact]
        public void JsonParametersByTypeName()
        {
            // Objects are read by field name with missing fields defaulted: y is 0, and a Color's
            // missing g and b are 0 with alpha 1. Arrays are read by position. KeyCode names
            // ignore case, a full type name like System.Int64 converts "5", and an unknown type
            // name returns the plain string.
            Assert.Equal(new Vector3(1, 0, 3), PluginAPIExtensions.ConvertParameter(JToken.Parse("{\"x\":1,\"z\":3}"), "Vector3"));
            Assert.Equal(new Color(1, 0, 0, 1), PluginAPIExtensions.ConvertParameter(JToken.Parse("{\"r\":1}"), "Color"));
            Assert.Equal(new Vector3(1, 2, 3), PluginAPIExtensions.ConvertParameter(JToken.Parse("[1,2,3]"), "Vector3"));
            Assert.Equal(new Color(1, 0, 0, 0.5f), PluginAPIExtensions.ConvertParameter(JToken.Parse("[1,0,0,0.5]"), "Color"));
            Assert.Equal(KeyCode.F9, PluginAPIExtensions.ConvertParameter(JToken.Parse("\"f9\""), "KeyCode"));
            Assert.Equal(5L, PluginAPIExtensions.ConvertParameter(JToken.Parse("\"5\""), "System.Int64"));
            Assert.Equal("abc", PluginAPIExtensions.ConvertParameter(JToken.Parse("\"abc\""), "NoSuchType"));
            // ToJson writes lowercase x, y and z with one decimal place, while ToVector3 also
            // accepts an uppercase X key.
            Assert.Equal("{\"x\":1.0,\"y\":2.0,\"z\":3.0}", new Vector3(1, 2, 3).ToJson());
            Assert.Equal(new Vector3(1, 2, 3), "{\"X\":1,\"y\":2,\"z\":3}".ToVector3());
        }
    }
}
