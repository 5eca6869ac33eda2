// Stand-in of the game's executable: the frame loop, and typed lines as the player's hands and eyes
// (keys, clicks, typing, and "show" for what is on screen).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game
{
    public static class Program
    {
        const string Help = "commands: press|hold|release <key>, click <name>, type <name> <text>, submit <name>, pick <name> <index>, set <name> <value>, wait <seconds>, show [filter], host [port], quit";

        public static void Main(string[] args)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--mic") Microphone.WavPath = args[i + 1];
                if (args[i] == "--port") GameBoot.HostPort = ushort.Parse(args[i + 1]);
            }
            GameBoot.Start(args.Contains("--hmodding"));
            Console.WriteLine("[Game] Ready. " + Help);

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            float waitUntil = 0f;
            while (true)
            {
                EngineLoop.Frame();
                Thread.Sleep(15);
                if (Time.realtimeSinceStartup < waitUntil) continue;
                if (lines.TryTake(out string command))
                {
                    if (command.Trim() == "quit") break;
                    try { Run(command.Trim(), ref waitUntil); }
                    catch (Exception ex) { Console.WriteLine("[Game] " + ex.Message); }
                }
                else if (lines.IsCompleted) break;
            }
            Console.WriteLine("[Game] Bye.");
        }

        static void Run(string line, ref float waitUntil)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            Console.WriteLine("> " + line);
            string[] parts = line.Split(' ', 3);
            string verb = parts[0], arg = parts.Length > 1 ? parts[1] : "", rest = parts.Length > 2 ? parts[2] : "";
            switch (verb)
            {
                case "press": Input.Press(Key(arg)); break;
                case "hold": Input.Hold(Key(arg)); break;
                case "release": Input.Release(Key(arg)); break;
                case "host": GameBoot.Host(arg.Length > 0 ? ushort.Parse(arg) : GameBoot.HostPort); break;
                case "wait": waitUntil = Time.realtimeSinceStartup + float.Parse(arg, CultureInfo.InvariantCulture); break;
                case "show": Screen.Show(line.Length > 5 ? line.Substring(5) : ""); break;
                case "click":
                    GameObject target = Screen.Find(line.Substring(6));
                    if (target.GetComponent<Button>() is Button button)
                    {
                        if (!button.interactable) Console.WriteLine("[Game] " + target.name + " is not interactable");
                        button.Click();
                    }
                    else if (target.GetComponent<Toggle>() is Toggle toggle) toggle.isOn = !toggle.isOn;
                    else throw new InvalidOperationException(target.name + " is neither a button nor a toggle");
                    break;
                case "type": Screen.Find(arg).GetComponent<InputField>().text = rest; break;
                case "submit":
                    InputField field = Screen.Find(arg).GetComponent<InputField>();
                    field.onSubmit.Invoke(field.text);
                    break;
                case "pick": Screen.Find(arg).GetComponent<Dropdown>().value = int.Parse(rest); break;
                case "set": Screen.Find(arg).GetComponent<Slider>().value = float.Parse(rest, CultureInfo.InvariantCulture); break;
                default: Console.WriteLine("[Game] " + Help); break;
            }
        }

        static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
    }

    /// <summary>The screen: what the player can see, and finding a control by its name or the end of its path.</summary>
    public static class Screen
    {
        static IEnumerable<GameObject> Objects() =>
            SceneManager.GetActiveScene().GetRootGameObjects().Concat(FishNet.InstanceFinder.NetworkManager?.gameObject.scene.GetRootGameObjects() ?? new GameObject[0])
                .Distinct().SelectMany(r => r.GetComponentsInChildren<Transform>()).Select(t => t.gameObject);

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>Shown: active, and no CanvasGroup above it faded out.</summary>
        public static bool Visible(GameObject go)
        {
            if (!go.activeInHierarchy) return false;
            for (Transform t = go.transform; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup g && g.alpha <= 0.01f) return false;
            return true;
        }

        public static GameObject Find(string name)
        {
            List<GameObject> matches = Objects().Where(go => go.activeInHierarchy && ("/" + PathOf(go.transform)).EndsWith("/" + name)).ToList();
            return matches.FirstOrDefault(Visible) ?? matches.FirstOrDefault() ?? throw new InvalidOperationException("nothing named " + name + " is on screen");
        }

        public static void Show(string filter)
        {
            Console.WriteLine("== scene " + SceneManager.GetActiveScene().name + " ==");
            foreach (GameObject go in Objects().Where(Visible))
            {
                string what = Describe(go);
                string path = PathOf(go.transform);
                if (what != null && path.Contains(filter.Trim())) Console.WriteLine("  " + path + " " + what);
            }
        }

        static string Describe(GameObject go)
        {
            var parts = new List<string>();
            if (go.GetComponent<Button>() is Button b) parts.Add(b.interactable ? "[button]" : "[button, not interactable]");
            if (go.GetComponent<Toggle>() is Toggle t) parts.Add(t.isOn ? "[x]" : "[ ]");
            if (go.GetComponent<InputField>() is InputField f) parts.Add("[field \"" + f.text + "\"]");
            if (go.GetComponent<Dropdown>() is Dropdown d) parts.Add("[dropdown " + (d.options.Count > 0 ? "\"" + d.options[d.value].text + "\"" : "empty") + (d.interactable ? "" : ", locked") + "]");
            if (go.GetComponent<Slider>() is Slider s) parts.Add("[slider " + s.value.ToString(CultureInfo.InvariantCulture) + "]");
            if (go.GetComponent<Image>() != null) parts.Add("[image]");
            if (go.GetComponent<AudioSource>() is AudioSource a) parts.Add($"[audio heard {a.SamplesHeard}, volume {a.volume:0.##}, spatial {a.spatialBlend:0.##}]");
            if (go.GetComponent<ScheduleOne.Vehicles.LandVehicle>() is ScheduleOne.Vehicles.LandVehicle v) parts.Add($"[vehicle throttle {v.Throttle}, steer {v.SteerAngle}]");
            if (go.GetComponent<ScheduleOne.PlayerScripts.Player>() is ScheduleOne.PlayerScripts.Player p) parts.Add($"[player {p.PlayerName} at {p.transform.position}]");
            if (go.GetComponent<ScheduleOne.UI.ConsoleUI>() is ScheduleOne.UI.ConsoleUI c) parts.Add(c.canvas.enabled ? "[console open]" : "[console closed]");
            if (go.name == "Blocker") parts.Add("[settings blocker]");
            string text = go.GetComponent<Text>()?.text ?? go.GetComponent<TextMeshProUGUI>()?.text;
            if (!string.IsNullOrEmpty(text)) parts.Add("\"" + text.Replace("\n", " / ") + "\"");
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }
    }
}
