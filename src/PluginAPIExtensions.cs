using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;
using System;
using System.ComponentModel;
using UnityEngine.SceneManagement;
using FishNet;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Reflection;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace ScheduleDedicatedServerClientMod
{
    public static class PluginAPIExtensions
    {
        public static object[] ConvertStringParameters(string[] stringParams)
        {
            // A null array gives an empty array, never null; otherwise the result has one entry
            // per input, and null entries stay null.
            if (stringParams == null) return new object[0];

            // each entry becomes a typed value
            object[] converted = new object[stringParams.Length];
            for (int i = 0; i < stringParams.Length; i++)
            {
                converted[i] = ConvertStringToTypedValue(stringParams[i]);
            }
            return converted;
        }
        
        public static object ConvertStringToTypedValue(string value)
        {
            if (value == null) return null;

            // Boolean
            if (bool.TryParse(value, out bool boolVal))
                return boolVal;

            // Integer
            if (int.TryParse(value, out int intVal))
                return intVal;

            // Long (a Steam ID is too big for an int, and a float would round it)
            if (long.TryParse(value, out long longVal))
                return longVal;

            // Float, with "." as the decimal point whatever the player's culture and no group
            // separators, so a comma list goes on to the vector and colour below
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float floatVal))
                return floatVal;

            // Vector3 (format: "x,y,z")
            if (value.Contains(",") && value.Split(',').Length == 3)
            {
                string[] parts = value.Split(',');
                if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    return new Vector3(x, y, z);
                }
            }

            // Color (format: "r,g,b" or "r,g,b,a")
            if (value.Contains(",") && (value.Split(',').Length == 4 || value.Split(',').Length == 3))
            {
                string[] parts = value.Split(',');
                if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float g) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
                {
                    // If the fourth part doesn't parse, the three-argument Color is used, which
                    // sets alpha to 1.
                    if (parts.Length == 4 && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float a))
                        return new UnityEngine.Color(r, g, b, a);
                    return new UnityEngine.Color(r, g, b);
                }
            }

            // Return original string if no conversion applies
            return value;
        }

        /// <summary>
        /// Returns null when the counts differ or any one parameter can't be converted, so a null
        /// result means "this signature doesn't fit" and the caller can try another overload.
        /// </summary>
        public static object[] TryMatchParameterTypes(ParameterInfo[] methodParams, object[] inputParams)
        {
            if (methodParams.Length != inputParams.Length)
                return null;

            object[] converted = new object[inputParams.Length];
            for (int i = 0; i < methodParams.Length; i++)
            {
                Type paramType = methodParams[i].ParameterType;
                object inputValue = inputParams[i];

                try
                {
                    if (inputValue == null)
                    {
                        // Allow null for reference and nullable types
                        if (paramType.IsValueType && System.Nullable.GetUnderlyingType(paramType) == null)
                            return null; // non-nullable value-type expected
                        converted[i] = null;
                    }
                    else if (paramType.IsEnum)
                    {
                        // Enum: accept numeric or string
                        if (inputValue is string s)
                        {
                            converted[i] = Enum.Parse(paramType, s, true);
                        }
                        else if (inputValue is int n)
                        {
                            // Enum.ToObject accepts any int, including values with no named
                            // member.
                            converted[i] = Enum.ToObject(paramType, n);
                        }
                        else
                        {
                            return null; // unsupported type for enum
                        }
                    }
                    else if (paramType.IsAssignableFrom(inputValue.GetType()))
                    {
                        // direct assign
                        converted[i] = inputValue;
                    }
                    else if (paramType == typeof(Vector2) && inputValue is Vector3 v3)
                    {
                        // Example conversion: Vector3 to Vector2
                        converted[i] = new Vector2(v3.x, v3.y);
                    }
                    else
                    {
                        // Attempt ChangeType conversion (e.g., double->float, int->long)
                        converted[i] = Convert.ChangeType(inputValue, paramType);
                    }
                }
                catch
                {
                    // Conversion failed for this parameter
                    return null;
                }
            }

            return converted; // all parameters converted successfully
        }
        
        /// <summary>
        /// Writes only the three components, e.g. {"x":1.0,"y":2.0,"z":3.0}, instead of every
        /// public property of Vector3.
        /// </summary>
        public class Vector3Converter : JsonConverter<Vector3>
        {
            public override void WriteJson(JsonWriter writer, Vector3 value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("x");
                writer.WriteValue(value.x);
                writer.WritePropertyName("y");
                writer.WriteValue(value.y);
                writer.WritePropertyName("z");
                writer.WriteValue(value.z);
                writer.WriteEndObject();
            }

            public override Vector3 ReadJson(JsonReader reader, Type objectType, Vector3 existingValue,
                                            bool hasExistingValue, JsonSerializer serializer)
            {
                float x = 0, y = 0, z = 0;
                
                if (reader.TokenType == JsonToken.StartObject)
                {
                    // Stops on EndObject, so the reader is left on the object's closing token.
                    // Missing components stay 0, and a non-object token gives (0,0,0).
                    while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                    {
                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            // Lower-cased so "X" and "x" both match; names other than x, y, z
                            // leave the components untouched.
                            string propName = reader.Value.ToString().ToLower();
                            reader.Read(); // Move to value
                            
                            switch (propName)
                            {
                                case "x": x = Convert.ToSingle(reader.Value); break;
                                case "y": y = Convert.ToSingle(reader.Value); break;
                                case "z": z = Convert.ToSingle(reader.Value); break;
                            }
                        }
                    }
                }
                return new Vector3(x, y, z);
            }
        }
        public static string ToJson(this Vector3 vector)
        {
            var settings = new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new Vector3Converter() }
            };
            return JsonConvert.SerializeObject(vector, settings);
        }

        public static Vector3 ToVector3(this string json)
        {
            var settings = new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new Vector3Converter() }
            };
            return JsonConvert.DeserializeObject<Vector3>(json, settings);
        }

        public static GameObject FindGameObject(string path)
        {
            try
            {
                // Always includes inactive objects; any exception is logged and turned into null.
                return FindInHierarchy(null, path, true);
            }
            catch (Exception ex)
            {
                PluginClientAPI.CustomLog("Error finding GameObject: " + ex.ToString());
                return null;
            }
        }

        public static NetworkObject GetFromID(int id)
        {
            PluginClientAPI.CustomLog("Getting by id " + id.ToString());

            var manager = InstanceFinder.NetworkManager;

            // A host is also a server, so it reads the server's spawned table; pure clients read
            // their own. An unknown id returns null.
            Dictionary<int, NetworkObject> objects = manager.IsServer ? (manager.ServerManager.Objects.Spawned) : (manager.ClientManager.Objects.Spawned);
            objects.TryGetValue(id, out NetworkObject networkObject);

            return networkObject;
        }

        public static object ConvertParameter(JToken paramValue, string typeName)
        {
            try
            {
                // Handle null cases
                if (paramValue == null) return null;

                // Get the type from string
                Type targetType = FindType(typeName);
                if (targetType == null)
                {
                    PluginClientAPI.CustomLog($"Type not found: {typeName}");
                    // An unknown type name yields the token's text, not null, so callers can't
                    // tell it from a real string parameter.
                    return paramValue.ToString(); // Fallback to string if type not found
                }

                // Handle primitive types
                if (targetType == typeof(bool)) return paramValue.Value<bool>();
                if (targetType == typeof(int)) return paramValue.Value<int>();
                if (targetType == typeof(float)) return paramValue.Value<float>();
                if (targetType == typeof(double)) return paramValue.Value<double>();
                if (targetType == typeof(string)) return paramValue.Value<string>();

                // Handle Vector3
                if (targetType == typeof(Vector3))
                {
                    if (paramValue.Type == JTokenType.Object || paramValue.Type == JTokenType.Array)
                    {
                        // An array gives the components in order: [x, y, z]
                        if (paramValue.Type == JTokenType.Array) paramValue = new JObject(paramValue.Zip(new[] { "x", "y", "z" }, (v, n) => new JProperty(n, v)));
                        float x = paramValue["x"] != null ? paramValue["x"].Value<float>() : 0;
                        float y = paramValue["y"] != null ? paramValue["y"].Value<float>() : 0;
                        float z = paramValue["z"] != null ? paramValue["z"].Value<float>() : 0;
                        return new Vector3(x, y, z);
                    }
                }

                // Handle Colors
                if (targetType == typeof(UnityEngine.Color))
                {
                    if (paramValue.Type == JTokenType.Object || paramValue.Type == JTokenType.Array)
                    {
                        // An array gives the channels in order: [r, g, b] or [r, g, b, a]
                        if (paramValue.Type == JTokenType.Array) paramValue = new JObject(paramValue.Zip(new[] { "r", "g", "b", "a" }, (v, n) => new JProperty(n, v)));
                        float r = paramValue["r"] != null ? paramValue["r"].Value<float>() : 0;
                        float g = paramValue["g"] != null ? paramValue["g"].Value<float>() : 0;
                        float b = paramValue["b"] != null ? paramValue["b"].Value<float>() : 0;
                        // Alpha defaults to 1 while r, g and b default to 0, so {"r":1} gives
                        // opaque red (1,0,0,1).
                        float a = paramValue["a"] != null ? paramValue["a"].Value<float>() : 1;
                        return new UnityEngine.Color(r, g, b, a);
                    }
                }

                // Handle Enums
                if (targetType.IsEnum)
                {
                    // Integer tokens map by value through Enum.ToObject; anything else is parsed
                    // by name, ignoring case.
                    if (paramValue.Type == JTokenType.Integer)
                        return Enum.ToObject(targetType, paramValue.Value<int>());
                    return Enum.Parse(targetType, paramValue.ToString(), true);
                }

                // Generic conversion
                TypeConverter converter = TypeDescriptor.GetConverter(targetType);
                // Fallback for other types: the token's text goes through the type's
                // TypeConverter, e.g. "5" for a long. Any exception is logged and null returned.
                return converter.ConvertFromString(paramValue.ToString());
            }
            catch (Exception ex)
            {
                PluginClientAPI.CustomLog($"Error converting parameter: {ex.Message}");
                return null;
            }
        }

        public static Type FindType(string typeName)
        {
            // First try Type.GetType for fully qualified names
            Type type = Type.GetType(typeName);
            if (type != null) return type;

            // Try common namespaces
            type = Type.GetType($"UnityEngine.{typeName}, UnityEngine");
            if (type != null) return type;

            // Search all loaded assemblies
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName) ?? assembly.GetType(assembly.GetName().Name + "." + typeName);
                if (type != null) return type;
            }

            return null;
        }

        /// <summary>
        /// Finds a GameObject using a path string.
        /// </summary>
        /// <param name="root">The root GameObject to search from, or null to search from the scene root.</param>
        /// <param name="path">The path string using slashes between segments; each segment is a name or a child index.</param>
        /// <param name="includeInactive">Whether to include inactive GameObjects in the search.</param>
        /// <returns>The found GameObject, or null if not found.</returns>
        public static GameObject FindInHierarchy(GameObject root, string path, bool includeInactive = true)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // A path starting with SDSObject_ is first compared whole against the names of spawned
            // plugin objects; if none matches, it still falls through to the normal path walk
            // below.
            if (path.StartsWith("SDSObject_"))
            {
                foreach (var entry in PluginClientAPI.InstantiatedObjects)
                {
                    foreach (var obj in entry.Value)
                    {
                        if (obj?.name == path)
                            return obj;
                    }
                }
            }

            // Split the path into segments
            string[] segments = path.Split('/');

            // If no root is provided, start from the first segment as a scene root
            Transform currentTransform = null;

            if (root == null)
            {
                // We'll use the first segment as an index or name to find the root object

                if (segments.Length > 0)
                {
                    // Check if the first segment is a number (index)
                    if (int.TryParse(segments[0], out int rootIndex))
                    {
                        // Find root object by index
                        var rootObjects = SceneManager.GetActiveScene().GetRootGameObjects();
                        if (rootIndex < 0 || rootIndex >= rootObjects.Length)
                        {
                            PluginClientAPI.CustomLog($"Root index {rootIndex} out of range (root count: {rootObjects.Length})");
                            return null;
                        }
                        currentTransform = rootObjects[rootIndex].transform;
                    }
                    else
                    {
                        // Find root object by name
                        GameObject rootObject = null;

                        if (includeInactive)
                        {
                            // This searches the whole active scene, not just the roots, so the
                            // first segment may resolve to a nested object.
                            rootObject = FindGameObjectInScene(segments[0], true);
                        }
                        else
                        {
                            rootObject = GameObject.Find(segments[0]);
                        }

                        if (rootObject == null)
                        {
                            PluginClientAPI.CustomLog($"Could not find root object named '{segments[0]}'");
                            return null;
                        }
                        currentTransform = rootObject.transform;
                    }

                    // Start with the second segment if we used the first as a root
                    segments = segments.Skip(1).ToArray();
                }
            }
            else
            {
                currentTransform = root.transform;
            }

            // Navigate through the remaining path segments
            foreach (string segment in segments)
            {
                if (currentTransform == null)
                    return null;

                // Check if this segment is an index
                if (int.TryParse(segment, out int childIndex))
                {
                    if (childIndex < 0 || childIndex >= currentTransform.childCount)
                    {
                        PluginClientAPI.CustomLog($"Index {childIndex} out of range for {currentTransform.name} (child count: {currentTransform.childCount})");
                        return null;
                    }
                    currentTransform = currentTransform.GetChild(childIndex);
                }
                else
                {
                    // Find by name
                    Transform foundChild = null;

                    if (includeInactive)
                    {
                        foundChild = FindChildByName(currentTransform, segment);
                    }
                    else
                    {
                        foundChild = currentTransform.Find(segment);
                    }

                    if (foundChild == null)
                    {
                        PluginClientAPI.CustomLog($"Could not find child named '{segment}' under '{currentTransform.name}'");
                        return null;
                    }
                    currentTransform = foundChild;
                }
            }

            // A single-segment path with no root returns the resolved root object itself.
            return currentTransform.gameObject;
        }

        // Helper to find a direct child by name, including inactive objects
        public static Transform FindChildByName(Transform parent, string name)
        {
            // Direct children only; with duplicate names the lowest sibling index wins.
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name)
                    return child;
            }
            return null;
        }

        public static GameObject FindGameObjectInScene(string name, bool includeInactive)
        {
            // Without inactive objects, GameObject.Find is enough
            if (!includeInactive)
            {
                return GameObject.Find(name);
            }
            
            // For including inactive objects, we need a more thorough search
            GameObject[] rootObjects = SceneManager.GetActiveScene().GetRootGameObjects();
            
            // Check root objects first
            foreach (var obj in rootObjects)
            {
                if (obj.name == name)
                    return obj;
            }
            
            // Recursive helper to search all children including inactive ones
            foreach (var rootObj in rootObjects)
            {
                GameObject found = FindGameObjectRecursively(rootObj.transform, name);
                if (found != null)
                    return found;
            }
            
            return null;
        }
        
        // Recursive helper to find a GameObject by name, including in children
        public static GameObject FindGameObjectRecursively(Transform parent, string name)
        {
            // Check if this transform's gameObject is the one we're looking for
            if (parent.name == name)
                return parent.gameObject;
                
            // Check all children recursively
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                GameObject found = FindGameObjectRecursively(child, name);
                if (found != null)
                    return found;
            }
            
            return null;
        }
    }
}
