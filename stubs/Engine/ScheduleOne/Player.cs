// Stand-in of the game's player classes (ScheduleOne.PlayerScripts): the networked player, its camera,
// movement and inventory.
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using ScheduleOne.DevUtilities;
using ScheduleOne.Vehicles;
using UnityEngine;

namespace ScheduleOne.PlayerScripts
{
    public class Player : NetworkBehaviour
    {
        public static Player Local;
        public static List<Player> PlayerList = new List<Player>();

        public NetworkConnection Connection;
        public string PlayerCode;
        public string PlayerName;
        public bool IsLocalPlayer;
        public LandVehicle CurrentVehicle;
        public bool playerDataRetrieveReturned;
        public bool playerSaveRequestReturned;

        public override void OnStartClient()
        {
            if (!PlayerList.Contains(this)) PlayerList.Add(this);
            if (IsLocalPlayer) Local = this;
        }

        /// <summary>Local keeps the despawned player, which then compares equal to null.</summary>
        public override void OnStopClient() => PlayerList.Remove(this);
        /// <summary>A player destroyed with its scene is despawned with it.</summary>
        void OnDestroy() => PlayerList.Remove(this);

        /// <summary>Asks the server to save this player; the answer sets playerSaveRequestReturned.</summary>
        public void RequestSavePlayer()
        {
            playerSaveRequestReturned = false;
            PlayerNetwork.RequestSave?.Invoke(this);
        }
    }

    /// <summary>The game's player requests as the network stand-in carries them.</summary>
    public static class PlayerNetwork
    {
        public static System.Action<Player> RequestSave;
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public List<string> activeUIElements = new List<string>();
        public bool CanLook { get; private set; } = true;
        public void AddActiveUIElement(string name) { if (!activeUIElements.Contains(name)) activeUIElements.Add(name); }
        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);
        public void SetCanLook(bool c) => CanLook = c;
        public void FreeMouse() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        public void LockMouse() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool CanMove = true;
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public bool EquippingEnabled { get; private set; } = true;
        public void SetEquippingEnabled(bool enabled) => EquippingEnabled = enabled;
    }
}
