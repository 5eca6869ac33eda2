/*
 * Converts text and JSON values into typed game values and finds scene objects by path or network
 * id, for the client plugin API. String arguments go through ConvertStringParameters and
 * ConvertStringToTypedValue, and the results can be fitted to a reflected method's parameters by
 * TryMatchParameterTypes. JSON arguments that come with a type name go through FindType and
 * ConvertParameter instead. Path lookups start at FindGameObject or FindInHierarchy, which walk
 * the active scene with the child-search helpers. Errors are logged through
 * PluginClientAPI.CustomLog and reported to the caller as null.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using ScheduleOne.DevUtilities;
using ScheduleOne.Levelling;
using ScheduleOne.Networking;
using ScheduleOne.ObjectScripts;
using ScheduleOne.Property;
using Steamworks;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
namespace ScheduleDedicatedServerClientMod.Repeat2
{
    public static class PluginAPIExtensions
    {
        /// <summary>
        /// Serializes a Vector3 as a JSON object with "x", "y" and "z" number properties and reads
        /// that shape back; ToJson and ToVector3 use it.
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

            /// <summary>
            /// Components that are missing from the object stay 0, so {"x":1} reads as (1, 0, 0).
            /// If the current token is not an object, nothing is consumed and the zero vector is
            /// returned.
            /// </summary>
            public override Vector3 ReadJson(JsonReader reader, Type objectType, Vector3 existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                float x = 0;
                float y = 0;
                float z = 0;

                if (reader.TokenType == JsonToken.StartObject)
                {
                    while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                    {
                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            // Property names are lower-cased before the switch, so "X" and "x"
                            // both set the x component.
                            string propertyName = reader.Value.ToString().ToLower();
                            // Advances from the property name to its value token, which the switch
                            // below reads.
                            reader.Read();

                            switch (propertyName)
                            {
                                case "x":
                                    // reader.Value holds the parsed JSON number, and
                                    // Convert.ToSingle narrows it to float whether it arrived as
                                    // an integer or a double.
                                    x = Convert.ToSingle(reader.Value);
                                    break;
                                case "y":
                                    y = Convert.ToSingle(reader.Value);
                                    break;
                                case "z":
                                    z = Convert.ToSingle(reader.Value);
                                    break;
                            }
                        }
                    }
                }

                return new Vector3(x, y, z);
            }
        }


        /// <summary>
        /// Converts each string on its own with ConvertStringToTypedValue, so the output keeps the
        /// input's order and length. A null array gives an empty array rather than null.
        /// </summary>
        public static object[] ConvertStringParameters(string[] stringParams)
        {
            if (stringParams == null) return new object[0];

            object[] convertedParams = new object[stringParams.Length];
            for (int i = 0; i < stringParams.Length; i++)
            {
                convertedParams[i] = ConvertStringToTypedValue(stringParams[i]);
            }
            return convertedParams;
        }

        /// <summary>
        /// Attempts to convert a string value to a typed value (bool, int, float, Vector3, Color, or returns as string).
        /// </summary>
        public static object ConvertStringToTypedValue(string value)
        {
            // Each check below returns on its first success, so the order decides the type: "true"
            // becomes a bool, "5" an int, "5.5" a float, and "1,2,3" a Vector3.
            if (value == null)
                return null;

            // Try bool first
            if (bool.TryParse(value, out bool boolResult))
                return boolResult;

            // Try int
            if (int.TryParse(value, out int intResult))
                return intResult;

            // Try long (a Steam ID is too big for an int, and a float would round it)
            if (long.TryParse(value, out long longResult))
                return longResult;

            // Try float, with "." as the decimal point whatever the player's culture and no group
            // separators, so a comma list goes on to the vector and colour below
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float floatResult))
                return floatResult;

            // Try Vector3 (format: "x,y,z")
            if (value.Contains(",") && value.Split(',').Length == 3)
            {
                // For example, "1.5,0,-2" splits into three parts that all parse, which gives
                // Vector3(1.5, 0, -2).
                string[] parts = value.Split(',');
                if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    return new Vector3(x, y, z);
                }
            }

            // Try Color (format: "r,g,b" or "r,g,b,a")
            if (value.Contains(",") && (value.Split(',').Length == 4 || value.Split(',').Length == 3))
            {
                // A list of three numbers has already been returned as a Vector3 above, so in
                // practice this branch makes a Color from four numeric parts, such as "1,0,0,0.5".
                string[] parts = value.Split(',');
                if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float g) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
                {
                    // Alpha defaults to fully opaque. It also stays 1 when a fourth part is
                    // present but does not parse as a number.
                    float a = 1.0f;
                    if (parts.Length == 4 && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float alpha))
                        a = alpha;

                    return new Color(r, g, b, a);
                }
            }

            // Return as string if no other conversion worked
            return value;
        }

        /// <summary>
        /// Attempts to match parameter types for method invocation, converting values as needed.
        /// </summary>
        public static object[] TryMatchParameterTypes(System.Reflection.ParameterInfo[] methodParams, object[] inputParams)
        {
            // A null return means "no match", whether from a count mismatch here or from any
            // failed parameter below. This lets a caller try another overload.
            if (methodParams.Length != inputParams.Length)
                return null;

            // Fills a new array, so inputParams is never modified, even when a match fails halfway
            // through.
            object[] matchedParams = new object[inputParams.Length];

            for (int i = 0; i < methodParams.Length; i++)
            {
                Type paramType = methodParams[i].ParameterType;
                object inputParam = inputParams[i];

                try
                {
                    // Handle null input
                    if (inputParam == null)
                    {
                        // A non-nullable struct such as int cannot take null, so the whole match
                        // fails. Reference types and Nullable<T> accept it.
                        if (paramType.IsValueType && Nullable.GetUnderlyingType(paramType) == null)
                            return null; // Can't pass null to value type
                        matchedParams[i] = null;
                        continue;
                    }

                    // Handle enum conversion
                    if (paramType.IsEnum)
                    {
                        if (inputParam is string strValue)
                        {
                            // Enum names are matched case-insensitively, so "red" matches a member
                            // Red. An unknown name throws, and the catch turns that into a null
                            // return.
                            matchedParams[i] = Enum.Parse(paramType, strValue, true);
                        }
                        else if (inputParam is Int32 intValue)
                        {
                            // The int is cast to the enum without checking that a member with that
                            // value exists.
                            matchedParams[i] = Enum.ToObject(paramType, intValue);
                        }
                        else
                        {
                            return null;
                        }
                        continue;
                    }

                    // Handle direct type match
                    if (paramType.IsAssignableFrom(inputParam.GetType()))
                    {
                        // Covers exact types as well as subclasses and interfaces, which pass
                        // through unchanged.
                        matchedParams[i] = inputParam;
                        continue;
                    }

                    // Handle Vector2/Vector3 conversions
                    if (paramType == typeof(Vector2) && inputParam is Vector3 v3)
                    {
                        // The z component is dropped, so (1, 2, 3) becomes Vector2(1, 2).
                        matchedParams[i] = new Vector2(v3.x, v3.y);
                        continue;
                    }

                    // Last resort - try Convert.ChangeType
                    matchedParams[i] = Convert.ChangeType(inputParam, paramType);
                }
                catch
                {
                    return null;
                }
            }

            return matchedParams;
        }

        // Extension methods for Vector3
        public static string ToJson(this Vector3 vector)
        {
            // A new settings object is built for each call so that Vector3Converter, rather than
            // Json.NET's default handling of Vector3, writes the value.
            var settings = new JsonSerializerSettings
            {
                Converters = new JsonConverter[] { new Vector3Converter() }
            };

            // Vector3(1, 2, 3) gives {"x":1.0,"y":2.0,"z":3.0}.
            return JsonConvert.SerializeObject(vector, settings);
        }

        public static Vector3 ToVector3(this string json)
        {
            var settings = new JsonSerializerSettings
            {
                Converters = new JsonConverter[] { new Vector3Converter() }
            };

            // Uses the same converter as ToJson, so its output reads back to the same vector.
            return JsonConvert.DeserializeObject<Vector3>(json, settings);
        }
        public static GameObject FindGameObject(string path)
        {
            try
            {
                // A null root makes the first path segment be looked up among the active scene's
                // objects.
                return FindInHierarchy(null,path);
            }
            catch (Exception e)
            {
                // Only exceptions thrown during the lookup reach this point. A path that is simply
                // not found returns null from FindInHierarchy with its own log message.
                PluginClientAPI.CustomLog($"Error finding GameObject: {e.ToString()}");
                return null;
            }
        }

        /// <summary>
        /// Returns null when no spawned object has the given id.
        /// </summary>
        public static NetworkObject GetFromID(int id)
        {
			PluginClientAPI.CustomLog($"Getting by id {id}");

            var networkManager = InstanceFinder.NetworkManager;

            // A host or server reads the server's spawned-object table. A pure client reads its
            // own table, which holds only the objects it has been told about.
            var objects = networkManager.IsServer
                ? networkManager.ServerManager.Objects.Spawned
                : networkManager.ClientManager.Objects.Spawned;

            // An unknown id leaves networkObject null, which is what gets returned.
            objects.TryGetValue(id, out var networkObject);

            return networkObject;
        }

        /// <summary>
        /// Converts one JSON argument into the type named by typeName. It returns null on a null
        /// token or on any conversion error, and returns the token's text when the type cannot be
        /// found.
        /// </summary>
        public static object ConvertParameter(Newtonsoft.Json.Linq.JToken paramValue, string typeName)
        {
            try
            {
                if (paramValue == null)
                    return null;

                // FindType resolves full names, assembly-qualified names, or UnityEngine short
                // names.
                Type paramType = FindType(typeName);
                if (paramType == null)
                {
                   PluginClientAPI.CustomLog($"Type not found: {typeName}");
                    // Falls back to the token's text so the caller still gets a usable value.
                    return paramValue.ToString();
                }

                // Handle common types
                if (paramType == typeof(bool))
                    return paramValue.Value<bool>();

                if (paramType == typeof(int))
                    return paramValue.Value<int>();

                if (paramType == typeof(float))
                    return paramValue.Value<float>();

                if (paramType == typeof(double))
                    return paramValue.Value<double>();

                if (paramType == typeof(string))
                    return paramValue.Value<string>();

                // Handle Vector3 conversion
                if (paramType == typeof(Vector3))
                {
                    if (paramValue.Type == Newtonsoft.Json.Linq.JTokenType.Object ||
                        paramValue.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                    {
                        // An array gives the components in order: [x, y, z]
                        if (paramValue.Type == Newtonsoft.Json.Linq.JTokenType.Array) paramValue = new Newtonsoft.Json.Linq.JObject(paramValue.Zip(new[] { "x", "y", "z" }, (v, n) => new Newtonsoft.Json.Linq.JProperty(n, v)));
                        // Object keys are case-sensitive here, so only lower-case "x", "y" and "z"
                        // are read, and missing keys give 0.
                        float x = paramValue["x"] != null ? paramValue["x"].Value<float>() : 0f;
                        float y = paramValue["y"] != null ? paramValue["y"].Value<float>() : 0f;
                        float z = paramValue["z"] != null ? paramValue["z"].Value<float>() : 0f;
                        return new Vector3(x, y, z);
                    }
                }

                // Handle Color conversion
                if (paramType == typeof(Color))
                {
                    if (paramValue.Type == Newtonsoft.Json.Linq.JTokenType.Object ||
                        paramValue.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                    {
                        // An array gives the channels in order: [r, g, b] or [r, g, b, a]
                        if (paramValue.Type == Newtonsoft.Json.Linq.JTokenType.Array) paramValue = new Newtonsoft.Json.Linq.JObject(paramValue.Zip(new[] { "r", "g", "b", "a" }, (v, n) => new Newtonsoft.Json.Linq.JProperty(n, v)));
                        float r = paramValue["r"] != null ? paramValue["r"].Value<float>() : 0f;
                        float g = paramValue["g"] != null ? paramValue["g"].Value<float>() : 0f;
                        float b = paramValue["b"] != null ? paramValue["b"].Value<float>() : 0f;
                        // Alpha defaults to 1 (opaque), while missing colour channels default to
                        // 0.
                        float a = paramValue["a"] != null ? paramValue["a"].Value<float>() : 1f;
                        return new Color(r, g, b, a);
                    }
                }

                // Handle direct enum values
                if (paramType.IsEnum)
                {
                    // A JSON integer is treated as the enum's numeric value. Any other token, such
                    // as a string name, is parsed case-insensitively.
                    if (paramValue.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                        return Enum.ToObject(paramType, paramValue.Value<int>());
                    else
                        return Enum.Parse(paramType, paramValue.ToString(), true);
                }

                // Use TypeConverter for other types
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(paramType);
                // Every other type, including a Vector3 or Color given as a plain string, goes
                // through the type's registered TypeConverter. A type that cannot convert from a
                // string throws, which ends in the catch and returns null.
                return converter.ConvertFromString(paramValue.ToString());
            }
            catch (Exception ex)
            {
                PluginClientAPI.CustomLog($"Error converting parameter: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Tries three sources in order and returns the first hit, or null if none match.
        /// </summary>
        public static Type FindType(string typeName)
        {
            // Try to find the type directly
            Type type = Type.GetType(typeName);
            // Type.GetType accepts an assembly-qualified name, or a full name from the calling
            // assembly or the core library.
            if (type != null)
                return type;

            // Try common Unity types
            type = Type.GetType($"UnityEngine.{typeName}, UnityEngine");
            if (type != null)
                return type;

            // Search all loaded assemblies
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Tries the name as given, then prefixed with the assembly's own name. This finds
                // types whose namespace matches their assembly name, and the first assembly in
                // load order wins.
                type = assembly.GetType(typeName) ??
                      assembly.GetType($"{assembly.GetName().Name}.{typeName}");

                if (type != null)
                    return type;
            }

            return null;
        }
        public static GameObject FindInHierarchy(GameObject root, string path, bool includeInactive = true)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            // Names starting with "SDSObject_" are first looked up among the plugin's spawned
            // objects by exact name. If none matches, the path is resolved normally below.
            if(path.StartsWith("SDSObject_"))
            {
                foreach(var entry in PluginClientAPI.InstantiatedObjects)
                {
                    foreach(var obj in entry.Value)
                    {
                        // The null-conditional skips entries that are null or already destroyed.
                        if (obj?.name == path)
                            return obj;
                    }
                    
                }
            }
            // Split path into segments
            string[] segments = path.Split(new[] { '/' });

            Transform current = null;

            // First look for the root if not already inside one
            if (root == null)
            {
                if (segments.Length > 0)
                {
                    // Handle index-based root access
                    if (int.TryParse(segments[0], out int rootIndex))
                    {
                        // A numeric first segment picks a root of the active scene by its position
                        // in the hierarchy.
                        GameObject[] rootObjects = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();
                        if (rootIndex < 0 || rootIndex >= rootObjects.Length)
                        {
                            PluginClientAPI.CustomLog($"Root index {rootIndex} out of range (root count: {rootObjects.Length})");
                            return null;
                        }
                        current = rootObjects[rootIndex].transform;
                    }
                    else
                    {
                        // Normal root name lookup
                        GameObject rootObj = null;
                        if (includeInactive)
                        {
                            // Find including inactive objects
                            rootObj = FindGameObjectInScene(segments[0], true);
                        }
                        else
                        {
                            // GameObject.Find only returns active objects.
                            rootObj = GameObject.Find(segments[0]);
                        }

                        if (rootObj == null)
                        {
                            PluginClientAPI.CustomLog($"Could not find root object named '{segments[0]}'");
                            return null;
                        }

                        current = rootObj.transform;
                    }

                    // Remove the root from segments since we've handled it
                    segments = segments.Skip(1).ToArray();
                }
            }
            else
            {
                current = root.transform;
            }

            // Navigate through the remaining segments
            foreach (string segment in segments)
            {
                // Stops the walk if the previous step left no transform.
                if (current == null)
                    return null;

                // Check if this is an index (numeric) segment
                if (int.TryParse(segment, out int index))
                {
                    // Validate index is within bounds
                    if (index < 0 || index >= current.childCount)
                    {
                        PluginClientAPI.CustomLog($"Index {index} out of range for {current.name} (child count: {current.childCount})");
                        return null;
                    }

                    // Get child by index
                    current = current.GetChild(index);
                }
                else
                {
                    // Look for child by name
                    Transform nextChild = null;

                    // Need to use a custom search for inactive objects
                    if (includeInactive)
                    {
                        // Only direct children are searched, so each segment moves exactly one
                        // level down.
                        nextChild = FindChildByName(current, segment);
                    }
                    else
                    {
                        nextChild = current.Find(segment);
                    }

                    if (nextChild == null)
                    {
                        PluginClientAPI.CustomLog($"Could not find child named '{segment}' under '{current.name}'");
                        return null;
                    }

                    current = nextChild;
                }
            }

            // With no segments left after the root, the root itself is returned.
            return current.gameObject;
        }

        // Helper method to find a child by name, including inactive objects
        public static Transform FindChildByName(Transform parent, string name)
        {
            // Search immediate children (including inactive)
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child.name == name)
                    return child;
            }

            return null;
        }

        // Helper method to find a GameObject in the scene, including inactive objects
        public static GameObject FindGameObjectInScene(string name, bool includeInactive)
        {
            // Without inactive objects, GameObject.Find is used, which returns only active
            // objects.
            if (!includeInactive)
            {
                return GameObject.Find(name);
            }

            // Search root objects
            GameObject[] rootObjects = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();

            // First check direct matches
            foreach (var rootObj in rootObjects)
            {
                if (rootObj.name == name)
                    return rootObj;
            }

            // Then recursively search children
            foreach (var rootObj in rootObjects)
            {
                // Each root is searched in full before the next one, so the first match in
                // hierarchy order is returned.
                var result = FindGameObjectRecursively(rootObj.transform, name);
                if (result != null)
                    return result;
            }

            return null;
        }

        // Helper method to recursively find a GameObject by name
        public static GameObject FindGameObjectRecursively(Transform parent, string name)
        {
            // Checks the node before its children (pre-order). The root's own name is compared
            // again here, which only repeats the earlier check.
            if (parent.name == name)
                return parent.gameObject;

            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                // Depth-first: a match deep inside an earlier child is found before a sibling that
                // comes later.
                var result = FindGameObjectRecursively(child, name);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
