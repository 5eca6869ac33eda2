// Stand-in of the game's screens, console, chemist NPC and vehicles (the ScheduleOne namespaces) that the
// mod uses and patches, each doing the game's part in its plainest form.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using ScheduleOne.DevUtilities;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ScheduleOne.UI
{
    public class LoadingScreen : Singleton<LoadingScreen>
    {
        public bool IsOpen { get; private set; }
        public void Open(bool loadingTips = true) { IsOpen = true; Application.Print("[Game] Loading screen open"); }
        public void Close() { if (IsOpen) Application.Print("[Game] Loading screen closed"); IsOpen = false; }
    }

    public class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused { get; private set; }
        public void Pause() { IsPaused = true; Application.Print("[Game] Paused"); }
        public void Resume() { IsPaused = false; Application.Print("[Game] Resumed"); }

        /// <summary>Escape pauses in the Main scene when no UI is open, and resumes when paused.</summary>
        void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Escape) || SceneManager.GetActiveScene().name != "Main") return;
            if (IsPaused) Resume();
            else if (!PlayerSingleton<PlayerCamera>.InstanceExists || PlayerSingleton<PlayerCamera>.Instance.activeUIElements.Count == 0) Pause();
        }
    }

    public class ConsoleUI : MonoBehaviour
    {
        public Canvas canvas;
        public RectTransform Container;
        public InputField InputField;

        /// <summary>The game allows its console to the host only.</summary>
        public bool IsConsoleEnabled => InstanceFinder.IsServer;

        public void SetIsOpen(bool open)
        {
            if (open && !IsConsoleEnabled) return;
            canvas.enabled = open;
            Container.gameObject.SetActive(open);
        }

        public void Deselected() => SetIsOpen(false);

        /// <summary>Escape closes the open console.</summary>
        void Update()
        {
            if (canvas.enabled && Input.GetKeyDown(KeyCode.Escape)) SetIsOpen(false);
        }

        /// <summary>The typed line is submitted when the console's field is submitted.</summary>
        void Awake() => InputField?.onSubmit.AddListener(text => { if (canvas.enabled) { ScheduleOne.Console.SubmitCommand(text); InputField.SetTextWithoutNotify(""); } });
    }

    public class DailySummary : NetworkSingleton<DailySummary>
    {
        public bool IsOpen { get; private set; }
        protected override void Awake() => base.Awake();
        public void Open() { IsOpen = true; Application.Print("[Game] Daily summary open"); }
        public void Close() => IsOpen = false;
    }

    public class DeathScreen : Singleton<DeathScreen>
    {
        public Button respawnButton;
        public Button loadSaveButton;
        public bool IsOpen { get; private set; }

        /// <summary>The game offers loading the save and hides respawn (which only the host may do).</summary>
        public void Open()
        {
            IsOpen = true;
            respawnButton.gameObject.SetActive(false);
            loadSaveButton.gameObject.SetActive(true);
        }
    }

    public class VehicleModMenu : MonoBehaviour
    {
        public Dictionary<EVehicleColor, RectTransform> colorToButton = new Dictionary<EVehicleColor, RectTransform>();
        public EVehicleColor selectedColor;
        public LandVehicle currentVehicle;
        public RectTransform selectionIndicator;

        public void RefreshSelectionIndicator() => selectionIndicator = colorToButton[selectedColor];
    }
}

namespace ScheduleOne.UI.Settings
{
    public class GameSettingsWindow : MonoBehaviour
    {
        public GameObject Blocker;
        protected virtual void Start() => Blocker.SetActive(!InstanceFinder.IsServer);
    }
}

namespace ScheduleOne.UI.MainMenu
{
    public class ConfirmExitScreen : MonoBehaviour
    {
        public bool Exited { get; private set; }
        public void ConfirmExit() => Exited = true;
    }
}

namespace ScheduleOne.UI.Management
{
    public class ChemistUIElement : MonoBehaviour
    {
        public ScheduleOne.NPCs.Chemist AssignedChemist;
        public Image[] StationsIcons = new Image[0];

        public void RefreshUI()
        {
            var config = (ScheduleOne.Management.ChemistConfiguration)AssignedChemist.Configuration;
            for (int i = 0; i < StationsIcons.Length; i++)
            {
                StationsIcons[i].sprite = config.Stations.SelectedObjects[i].ItemInstance.Icon;
                StationsIcons[i].enabled = true;
            }
        }
    }
}

namespace ScheduleOne.NPCs
{
    public class Chemist : NPC
    {
        public ScheduleOne.Management.EntityConfiguration Configuration;
    }
}

namespace ScheduleOne.Vehicles
{
    public enum EVehicleColor { Black, White, Red, Blue, Police }

    public class LandVehicle : NetworkBehaviour
    {
        public EVehicleColor OwnedColor;
        public float Throttle { get; private set; }
        public float SteerAngle { get; private set; }
        public bool Occupied { get; private set; } = true;

        public void ExitVehicle() { Occupied = false; Application.Print("[Game] Exited vehicle"); }
        /// <summary>The driver's input each frame: the throttle applied this frame, steering, and F to get out.</summary>
        void Update()
        {
            if (!Occupied) return;
            Throttle = 0f;
            ApplyThrottle();
            UpdateSteerAngle();
            if (Input.GetKeyDown(KeyCode.F)) ExitVehicle();
        }
        public void ApplyThrottle() => Throttle = Input.GetKey(KeyCode.W) ? 1f : Input.GetKey(KeyCode.S) ? -1f : 0f;
        public void UpdateSteerAngle() => SteerAngle = Input.GetKey(KeyCode.A) ? -30f : Input.GetKey(KeyCode.D) ? 30f : 0f;
    }
}

namespace ScheduleOne
{
    public class Console : Singleton<Console>
    {
        public abstract class ConsoleCommand
        {
            public abstract string CommandWord { get; }
            public abstract void Execute(List<string> args);
        }

        public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

        /// <summary>Two of the game's own commands: settime HHMM, setday N.</summary>
        sealed class SetTime : ConsoleCommand
        {
            public override string CommandWord => "settime";
            public override void Execute(List<string> args) { GameTime.TimeManager.Instance.CurrentTime = int.Parse(args[0]); Log("Time set to " + args[0]); }
        }
        sealed class SetDay : ConsoleCommand
        {
            public override string CommandWord => "setday";
            public override void Execute(List<string> args) { GameTime.TimeManager.Instance.ElapsedDays = int.Parse(args[0]); Log("Day set to " + args[0]); }
        }

        protected override void Awake()
        {
            base.Awake();
            foreach (ConsoleCommand c in new ConsoleCommand[] { new SetTime(), new SetDay() }) commands[c.CommandWord] = c;
        }

        public static void Log(object message, UnityEngine.Object context = null) => Debug.Log(message);
        public static void LogWarning(object message, UnityEngine.Object context = null) => Debug.LogWarning(message);

        public static void SubmitCommand(string text) => SubmitCommand(text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList());

        /// <summary>The game runs commands only where its console is allowed (the host).</summary>
        public static void SubmitCommand(List<string> args)
        {
            if (!InstanceFinder.IsServer) { LogWarning("Console commands are for the host only."); return; }
            if (args.Count == 0) return;
            string word = args[0].ToLower();
            if (!commands.TryGetValue(word, out ConsoleCommand command)) { LogWarning("Command '" + word + "' not found."); return; }
            command.Execute(args.Skip(1).ToList());
        }
    }
}
