// Stand-in for the Unity engine (UnityEngine): PlayerPrefs kept in a file, and JsonUtility with
// Unity's rules, doing its JSON work through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// PlayerPrefs reads the file on first use after a start or Reload and holds the values in
    /// memory until Save. JsonUtility gives Newtonsoft.Json a contract resolver, so only fields
    /// passing Unity's rules are read or written.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        /// <summary>The setting PLAYERPREFS_FILE, or playerprefs.json in the working folder.</summary>
        static string FilePath => Environment.GetEnvironmentVariable("PLAYERPREFS_FILE") is { Length: > 0 } p
            ? p : Path.GetFullPath("playerprefs.json");

        static Dictionary<string, string> Values => values ??= File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        /// <summary>A new start reads the file again.</summary>
        internal static void Reload() => values = null;

        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;

        public static float GetFloat(string key, float defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : defaultValue;

        public static void SetFloat(string key, float value) =>
            Values[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        public static void DeleteKey(string key) => Values.Remove(key);

        /// <summary>
        /// Only Save writes the file here, while Unity also writes preferences when the application
        /// quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public static class JsonUtility
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            FloatParseHandling = FloatParseHandling.Double,
        };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, Settings);

        public static T FromJson<T>(string json)
        {
            try { return JsonConvert.DeserializeObject<T>(json, Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        /// <summary>Unity's rules: public or [SerializeField] instance fields that are neither readonly nor [NonSerialized]; no properties.</summary>
        class UnityFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsNotSerialized
                        && Serializable(f.FieldType))
                    .Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }

            static bool Serializable(Type t)
            {
                if (t.IsArray) t = t.GetElementType();
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) t = t.GetGenericArguments()[0];
                return t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsDefined(typeof(SerializableAttribute), false);
            }
        }
    }
}
