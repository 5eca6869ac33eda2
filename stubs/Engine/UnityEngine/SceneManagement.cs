// Stand-in of Unity's scene management: scenes by name, built by the game stand-in; loading one
// destroys the objects of the last one except those kept with DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal SceneData data;
        public string name => data?.name;
        public GameObject[] GetRootGameObjects() => data.roots.ToArray();
        public override string ToString() => name;
    }

    internal sealed class SceneData
    {
        public string name;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    public static class SceneManager
    {
        static Scene active = new Scene { data = new SceneData { name = "" } };
        internal static readonly Scene DontDestroyScene = new Scene { data = new SceneData { name = "DontDestroyOnLoad" } };
        static readonly List<(string name, AsyncOperation op)> pending = new List<(string, AsyncOperation)>();

        /// <summary>What builds each scene's objects, by scene name (set by the game stand-in).</summary>
        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();

        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        internal static IEnumerable<GameObject> AllObjects()
        {
            foreach (Scene s in new[] { active, DontDestroyScene })
                foreach (GameObject root in s.data.roots.ToList())
                    foreach (Transform t in root.transform.SelfAndDescendants())
                        yield return t.gameObject;
        }

        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            foreach (GameObject root in old.data.roots.ToList()) root.DestroyNow();
            active = new Scene { data = new SceneData { name = sceneName } };
            if (SceneBuilders.TryGetValue(sceneName, out Action build)) build();
            activeSceneChanged?.Invoke(old, active);
        }

        /// <summary>The scene is loaded at the end of the current frame, as an asynchronous load finishes later in Unity.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            pending.Add((sceneName, op));
            return op;
        }

        internal static void FinishPendingLoads()
        {
            foreach (var p in pending.ToList())
            {
                pending.Remove(p);
                LoadScene(p.name);
                p.op.isDone = true;
            }
        }
    }
}
