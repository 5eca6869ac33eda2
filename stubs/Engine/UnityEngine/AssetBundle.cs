// Stand-in of Unity's AssetBundle: LoadFromMemory reads the stand-in's own plain text format, a named
// tree of objects and their components (art is blank). The format, one object a line:
//   <two spaces per depth><name>[ | <Component>, <Component>, ...]
// A component may carry a value: "Text=some words" and "TextMeshProUGUI=..." (to the line's end, so
// last), "Toggle=on", "Slider=<min>..<max>". The word "inactive" makes the object inactive. Lines
// starting with # are comments. The top-level objects are the bundle's assets, loaded by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();
        static readonly Scene assetScene = new Scene { data = new SceneData { name = "AssetBundle" } };

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null)
            {
                Debug.LogError("AssetBundle.LoadFromMemory: no data.");
                return null;
            }
            var bundle = new AssetBundle();
            var stack = new List<GameObject>();
            foreach (string raw in Encoding.UTF8.GetString(binary).Replace("\r", "").Split('\n'))
            {
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                int depth = (raw.Length - raw.TrimStart(' ').Length) / 2;
                string line = raw.Trim();
                int bar = line.IndexOf(" | ", StringComparison.Ordinal);
                string name = bar < 0 ? line : line.Substring(0, bar);
                Transform parent = depth > 0 ? stack[depth - 1].transform : null;
                GameObject go = GameObject.CreateIn(assetScene, name, parent);
                if (bar >= 0) AddComponents(go, line.Substring(bar + 3));
                if (stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth);
                stack.Add(go);
                if (depth == 0) bundle.assets[name] = go;
            }
            foreach (GameObject root in bundle.assets.Values)
                foreach (Transform t in root.transform.SelfAndDescendants())
                {
                    if (t.gameObject.GetComponent<InputField>() is InputField field)
                        field.placeholder = t.Find("Placeholder")?.gameObject.GetComponent<Graphic>();
                    if (t.gameObject.GetComponent<ScrollRect>() is ScrollRect scroll)
                        scroll.content = t.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(r => r.name == "Content");
                }
            return bundle;
        }

        static void AddComponents(GameObject go, string spec)
        {
            while (spec.Length > 0)
            {
                string item;
                if (spec.StartsWith("Text=") || spec.StartsWith("TextMeshProUGUI=")) { item = spec; spec = ""; }
                else
                {
                    int comma = spec.IndexOf(", ", StringComparison.Ordinal);
                    item = comma < 0 ? spec : spec.Substring(0, comma);
                    spec = comma < 0 ? "" : spec.Substring(comma + 2);
                }
                string typeName = item.Split('=')[0].Trim();
                string value = item.Contains("=") ? item.Substring(item.IndexOf('=') + 1) : null;
                if (typeName == "inactive") { go.SetActiveInternal(false); continue; }
                Type type = typeof(AssetBundle).Assembly.GetTypes().FirstOrDefault(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t))
                    ?? throw new FormatException("Unknown component in asset bundle: " + typeName);
                Component c = go.AddComponentUnactivated(type);
                switch (c)
                {
                    case Text text: text.text = value ?? ""; break;
                    case TMPro.TextMeshProUGUI tmp: tmp.text = value ?? ""; break;
                    case Toggle toggle: toggle.SetIsOnWithoutNotify(value == "on"); break;
                    case Slider slider when value != null:
                        string[] range = value.Split(new[] { ".." }, StringSplitOptions.None);
                        slider.minValue = float.Parse(range[0], CultureInfo.InvariantCulture);
                        slider.maxValue = float.Parse(range[1], CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            assets.TryGetValue(name, out GameObject go);
            if (go == null) return null;
            return typeof(T) == typeof(GameObject) ? go as T : go.GetComponent<T>();
        }

        /// <summary>
        /// The argument is ignored in this stub, which only marks the bundle destroyed and leaves
        /// every object already loaded from it in place, whereas Unity, given true, also unloads
        /// all objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => destroyed = true;
    }
}
