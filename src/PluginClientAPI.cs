using System.Collections.Generic;
using UnityEngine;

namespace ScheduleDedicatedServerClientMod
{
    public static class PluginClientAPI
    {
        /// <summary>
        /// The objects spawned for plugins, by key. They live until UnloadEverything.
        /// </summary>
        public static Dictionary<string, List<GameObject>> InstantiatedObjects = new Dictionary<string, List<GameObject>>();

        public static void CustomLog(string message)
        {
            Debug.Log("[PluginAPI] " + message);
        }

        /// <summary>
        /// Destroys every spawned object that still exists and forgets them all. Called when the
        /// connection to the server has stopped.
        /// </summary>
        public static void UnloadEverything()
        {
            foreach (var entry in InstantiatedObjects)
            {
                foreach (var obj in entry.Value)
                {
                    if (obj != null)
                        Object.Destroy(obj);
                }
            }
            InstantiatedObjects.Clear();
        }
    }
}
