/*
 * Tests that drive the game's classes with the mod's patches already in place and check the
 * behaviour each patch changes. Each test takes the main thread with OnMainThread, builds the
 * GameObjects it needs, calls game methods or RPC logic methods directly, and asserts on object
 * state and on the lines collected in Printed. Two helpers let a test take the server role by
 * setting ServerManager.Started through reflection and hand a serialized payload to an RPC handler
 * through NetworkBehaviour's non-public invoke methods. Tests that change shared static state (the
 * server flag, ForceTugboatConnect, registerOnline, the server menu instance's fields) set it
 * back, mostly in finally blocks, so later tests start from the defaults.
 */
using System.Reflection;
using FishNet;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using ScheduleOne.CharacterCreator;
using ScheduleOne.EntityFramework;
using ScheduleOne.Equipping;
using ScheduleOne.Equipping.Framework;
using ScheduleOne.ItemFramework;
using ScheduleOne.Management;
using ScheduleOne.NPCs;
using ScheduleOne.Persistence;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Trash;
using ScheduleOne.UI;
using ScheduleOne.UI.MainMenu;
using ScheduleOne.UI.Management;
using ScheduleOne.Vehicles;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ScheduleDedicatedServerClientMod.Tests
{
    /// <summary>The mod's fixes to the game, through the patches its start applied.</summary>
    public class GameFixesTests : GameTest
    {
        /// <summary>Puts the game in or out of the server role, as a started server sets it.</summary>
        static void Server(bool started) =>
            typeof(FishNet.Managing.Server.ServerManager).GetProperty("Started").SetValue(InstanceFinder.ServerManager, started);

        /// <summary>Delivers an RPC to the behaviour as the network stand-in does; false when nothing is registered under the id.</summary>
        static bool Deliver(NetworkBehaviour target, bool toServer, uint id, object payload)
        {
            // A string payload is written with WriteString; any other payload is cast to bool and
            // written as one byte, 1 or 0, so a payload of another type throws
            // InvalidCastException here.
            var writer = new PooledWriter();
            if (payload is string text) writer.WriteString(text); else writer.WriteByte((bool)payload ? (byte)1 : (byte)0);
            // InvokeServerRpc is called with a third argument, passed as null, while
            // InvokeTargetRpc takes only the id and the buffer.
            object[] call = toServer ? new object[] { id, writer.GetBuffer(), null } : new object[] { id, writer.GetBuffer() };
            return (bool)typeof(NetworkBehaviour).GetMethod(toServer ? "InvokeServerRpc" : "InvokeTargetRpc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, call);
        }

        [Fact]
        public void ConfigurationFieldUpdatesAreGuardedAndWaitForLoading()
        {
            using var main = OnMainThread();
            var replicator = new GameObject("Replicator").AddComponent<ConfigurationReplicator>();
            var number = new NumberField();
            var list = new ObjectListField();
            replicator.Configuration = new EntityConfiguration(replicator, null, null) { Fields = { number, list } };
            var station = new GameObject("Station").AddComponent<BuildableItem>().gameObject.AddComponent<NetworkObject>();

            // The list arrives as { null, station }; only the station's BuildableItem ends up
            // selected, so a null entry is dropped rather than stored.
            replicator.RpcLogic___ReceiveObjectListField_690244341(1, new List<NetworkObject> { null, station });
            Assert.Same(station.GetComponent<BuildableItem>(), Assert.Single(list.SelectedObjects));

            LoadManager loads = ScheduleOne.DevUtilities.Singleton<LoadManager>.Instance;
            // With IsLoading set, every update below is held back. Against the two fields, index 2
            // is out of range, index 0 is a NumberField and not an NPCField, index 1 is a list and
            // not an ObjectField, -1 is invalid, and only the last call, value 5 at index 0, is
            // valid.
            loads.IsLoading = true;
            replicator.RpcLogic___ReceiveNumberField_1293284375(2, 1f);
            replicator.RpcLogic___ReceiveNPCField_2801973956(0, null);
            replicator.RpcLogic___ReceiveObjectField_2801973956(1, null);
            replicator.RpcLogic___ReceiveObjectListField_690244341(-1, null);
            replicator.RpcLogic___ReceiveNumberField_1293284375(0, 5f);
            loads.IsLoading = false;
            string[] dropped =
            {
                "[Warning] Invalid field index or Configuration.Fields is null: 2",
                "[Warning] Field at index 0 is not an NPCField",
                "[Error] ReceiveObjectField called with non-ObjectField (index 1, configuration type ScheduleOne.Management.EntityConfiguration)",
                "[Error] ReceiveObjectListField called with invalid field index: -1, Fields count: 2",
            };
            // The value is still 0 and none of the four messages has been printed yet, so both the
            // valid update and the rejections wait for loading to end.
            Assert.Equal(0f, number.Value);
            Assert.DoesNotContain(Printed, dropped.Contains);
            // onLoadComplete fires twice, and afterwards each message appears exactly once, so
            // queued updates run a single time and are not replayed on a second completion.
            loads.onLoadComplete.Invoke();
            loads.onLoadComplete.Invoke();
            Assert.Equal(5f, number.Value);
            Assert.All(dropped, line => Assert.Single(Printed, line));
        }

        [Fact]
        public void TrashTicksOnlyWithALocalPlayerAndFallenTrashIsDestroyedOnTheServer()
        {
            using var main = OnMainThread();
            TrashItem Trash(float y)
            {
                var trash = new GameObject("Trash").AddComponent<TrashItem>();
                trash.transform.position = new Vector3(0f, y, 0f);
                return trash;
            }
            // One item is at height -150 and one at -50; the tests show that the cutoff for fallen
            // trash lies between these two heights.
            TrashItem fallen = Trash(-150f), low = Trash(-50f);
            // Outside the server role, a tick leaves even the fallen item in place.
            fallen.OnTick();
            Assert.True(fallen != null);
            Server(true);
            try { fallen.OnTick(); low.OnTick(); }
            finally { Server(false); }
            // In the server role, the item at -150 compares equal to null (destroyed) while the
            // one at -50 survives. Its Ticks count is still 0 because no local player exists yet.
            Assert.True(fallen == null);
            Assert.True(low != null);
            Assert.Equal(0, low.Ticks);

            // Adding a PlayerMovement provides a local player, so the next tick is counted.
            new GameObject("Player").AddComponent<PlayerMovement>();
            low.OnTick();
            Assert.Equal(1, low.Ticks);
        }

        [Fact]
        public void EquipperSkipsANullHandler()
        {
            using var main = OnMainThread();
            var equipper = new GameObject("Equipper").AddComponent<NetworkedEquipper>();
            var handler = new GameObject("Item").AddComponent<EquippedItemHandler>();
            equipper.RpcLogic___AddNetworkedEquippedItem_Server_2166136261(handler, "baton");
            // An add with a null handler and an unequip with null must both be ignored; the first
            // handler stays equipped until it is unequipped by name.
            equipper.RpcLogic___AddNetworkedEquippedItem_Server_2166136261(null, "baton");
            equipper.RpcLogic___Unequip_Client_3643459082(null);
            Assert.Same(handler, equipper.Equipped);
            equipper.RpcLogic___Unequip_Client_3643459082(handler);
            Assert.Null(equipper.Equipped);
        }

        [Fact]
        public void MultipassHasATugboatThatAForcedConnectPicks()
        {
            using var main = OnMainThread();
            var multipass = (Multipass)InstanceFinder.TransportManager.Transport;
            Tugboat tugboat = Assert.IsType<Tugboat>(multipass.GetTransport<Tugboat>());
            Assert.Same(multipass.GetComponent<Tugboat>(), tugboat);
            // With ForceTugboatConnect set, SetClientTransport(0) selects the Tugboat component
            // regardless of the index. Once the flag is cleared, index 0 gives FishySteamworks
            // again.
            ServerManager.ForceTugboatConnect = true;
            try
            {
                multipass.SetClientTransport(0);
                Assert.Same(tugboat, multipass.ClientTransport);
            }
            finally { ServerManager.ForceTugboatConnect = false; }
            multipass.SetClientTransport(0);
            Assert.IsType<FishySteamworks.FishySteamworks>(multipass.ClientTransport);
        }

        [Fact]
        public void ConfirmingExitCancelsTheServerMenu()
        {
            using var main = OnMainThread();
            var screen = new GameObject("ConfirmExit").AddComponent<ConfirmExitScreen>();
            screen.ConfirmExit();
            Assert.True(screen.Exited);
            Assert.True(DalviraServerMenu.Instance.cancelled);
            // The server menu is a shared instance, so its cancelled flag is cleared for the tests
            // that follow.
            DalviraServerMenu.Instance.cancelled = false;
        }

        [Fact]
        public void DeathScreenOffersRespawnOnAClientOnly()
        {
            using var main = OnMainThread();
            var screen = new GameObject("DeathScreen").AddComponent<DeathScreen>();
            screen.respawnButton = new GameObject("Respawn").AddComponent<Button>();
            screen.loadSaveButton = new GameObject("LoadSave").AddComponent<Button>();
            screen.Open();
            // As a client, the death screen shows respawn and hides load-save. In the server role
            // the two are the other way round.
            Assert.Equal((true, false), (screen.respawnButton.gameObject.activeSelf, screen.loadSaveButton.gameObject.activeSelf));
            Server(true);
            try { screen.Open(); }
            finally { Server(false); }
            Assert.Equal((false, true), (screen.respawnButton.gameObject.activeSelf, screen.loadSaveButton.gameObject.activeSelf));
        }

        [Fact]
        public void DailySummaryRegistersMessagesAndWaitsForTheCharacterCreator()
        {
            using var main = OnMainThread();
            var summary = new GameObject("DailySummary").AddComponent<DailySummary>();
            // A target RPC under HMessageID carrying a disconnect_reason command stores its data
            // on the server menu. The true results show that handlers are registered under 101
            // and, for the server direction, under HMessageID.
            Assert.True(Deliver(summary, false, ClientMessageHandler.HMessageID, "{\"command\":\"disconnect_reason\",\"data\":\"Kicked\"}"));
            Assert.Equal("Kicked", DalviraServerMenu.Instance.disconnect_reason);
            DalviraServerMenu.Instance.disconnect_reason = null;
            Assert.True(Deliver(summary, false, 101, true));
            Assert.True(Deliver(summary, true, ClientMessageHandler.HMessageID, "{}"));

            var creator = new GameObject("CharacterCreator").AddComponent<CharacterCreator>();
            creator.IsOpen = true;
            // While the character creator is open, Open leaves the summary closed; it opens once
            // the creator is closed.
            summary.Open();
            Assert.False(summary.IsOpen);
            creator.IsOpen = false;
            summary.Open();
            Assert.True(summary.IsOpen);
        }

        [Fact]
        public void VehicleColourWithNoButtonFallsBackToTheFirst()
        {
            using var main = OnMainThread();
            var menu = new GameObject("VehicleModMenu").AddComponent<VehicleModMenu>();
            // Only Black and Red get buttons, added in that order, so a Police colour has no
            // button and falls back to Black, the first entry.
            foreach (EVehicleColor colour in new[] { EVehicleColor.Black, EVehicleColor.Red })
                menu.colorToButton[colour] = new GameObject(colour.ToString(), typeof(RectTransform)).GetComponent<RectTransform>();
            menu.currentVehicle = new GameObject("Car").AddComponent<LandVehicle>();
            menu.currentVehicle.OwnedColor = EVehicleColor.Police;
            menu.selectedColor = EVehicleColor.Police;
            menu.RefreshSelectionIndicator();
            // The fallback rewrites both the selected colour and the vehicle's owned colour, and
            // it moves the indicator onto Black's button.
            Assert.Equal((EVehicleColor.Black, EVehicleColor.Black), (menu.selectedColor, menu.currentVehicle.OwnedColor));
            Assert.Same(menu.colorToButton[EVehicleColor.Black], menu.selectionIndicator);
        }

        [Fact]
        public void ChemistUIHidesIconsItCannotFill()
        {
            using var main = OnMainThread();
            var element = new GameObject("ChemistUI").AddComponent<ChemistUIElement>();
            element.RefreshUI();
            // With no chemist assigned, RefreshUI only warns and returns.
            Assert.Contains("[Warning] RefreshUI: AssignedChemist is null", Printed);

            var config = new ChemistConfiguration(null);
            element.AssignedChemist = new GameObject("Chemist").AddComponent<Chemist>();
            element.AssignedChemist.Configuration = config;
            var icon = new Sprite();
            var station = new GameObject("Station").AddComponent<BuildableItem>();
            station.ItemInstance = new ItemInstance { Icon = icon };
            // Two stations against three icons: only the first station has an ItemInstance with an
            // icon. So only icon 0 is enabled and shows that sprite; icon 1 (station with no item)
            // and icon 2 (no station) are hidden.
            config.Stations.SelectedObjects = new List<BuildableItem> { station, new GameObject("Bare").AddComponent<BuildableItem>() };
            element.StationsIcons = Enumerable.Range(0, 3).Select(i => new GameObject("Icon" + i).AddComponent<Image>()).ToArray();
            element.RefreshUI();
            Assert.Equal(new[] { true, false, false }, element.StationsIcons.Select(i => i.enabled));
            Assert.Same(icon, element.StationsIcons[0].sprite);
        }

        [Fact]
        public void RegisteringOnlineMakesLobbiesPublicAndEveryoneAFriend()
        {
            using var main = OnMainThread();
            var stranger = new CSteamID(42);
            DalviraServerMenu.registerOnline = true;
            try
            {
                CSteamID lobby = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4);
                // With registerOnline on, a friends-only lobby for 4 is created as public with
                // room for 999. Any lobby, even id 0, reports one member, and a stranger counts as
                // a friend.
                Assert.Contains($"[Steam] CreateLobby k_ELobbyTypePublic max 999 -> {lobby}", Printed);
                Assert.Equal(1, SteamMatchmaking.GetNumLobbyMembers(new CSteamID(0)));
                Assert.Equal(EFriendRelationship.k_EFriendRelationshipFriend, SteamFriends.GetFriendRelationship(stranger));
            }
            finally { DalviraServerMenu.registerOnline = false; }
            // Once the flag is off, the same request keeps its own type and size, and member count
            // and friendship return to their normal values.
            CSteamID own = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4);
            Assert.Contains($"[Steam] CreateLobby k_ELobbyTypeFriendsOnly max 4 -> {own}", Printed);
            Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(new CSteamID(0)));
            Assert.Equal(EFriendRelationship.k_EFriendRelationshipNone, SteamFriends.GetFriendRelationship(stranger));
        }
    }
}
