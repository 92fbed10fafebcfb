// Stand-in for Unity's Debug (console), PlayerPrefs (a JSON file), Resources (JSON assets beside the build) and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// This is always true here, while Unity's is true only in the Editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => true;

        public static void LogWarning(object message) => Console.Out.WriteLine("warning: " + message);
        /// <summary>
        /// The context is dropped here, while in Unity it picks the object to highlight when the
        /// message is clicked in the Console.
        /// </summary>
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Out.WriteLine("error: " + message);
        public static void LogException(Exception exception) => LogError(exception);
    }

    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
        }

        private static Store store;
        private static string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "ChainmailAndLead", "prefs.json");

        /// <summary>Stand-in only: the prefs file; it is read on first use after it is set.</summary>
        public static string path
        {
            get => file;
            set { file = value; store = null; }
        }

        private static Store Prefs
        {
            get
            {
                if (store == null)
                    store = File.Exists(file) && new FileInfo(file).Length > 0 ? JsonSerializer.Deserialize<Store>(File.ReadAllText(file)) ?? new Store() : new Store();
                return store;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Prefs.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Prefs.floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Prefs.ints[key] = value;
        public static void SetFloat(string key, float value) => Prefs.floats[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllText(file, JsonSerializer.Serialize(Prefs));
        }
    }

    public static class Resources
    {
        // Reads Assets/Resources/<path>.json beside the build into a new ScriptableObject; null when absent.
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Assets", "Resources", path + ".json");
            // Only ScriptableObject types load here, and any other type gives null, while Unity's
            // Resources.Load also returns prefabs, textures and other assets.
            if (!File.Exists(file) || !typeof(ScriptableObject).IsAssignableFrom(typeof(T))) return null;
            using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
            {
                var root = doc.RootElement.Clone();
                var so = ScriptableObject.Create(typeof(T), o => Fill(o, root));
                so.name = Path.GetFileName(path);
                return (T)(Object)so;
            }
        }

        private static void Fill(object target, JsonElement json)
        {
            foreach (var property in json.EnumerateObject())
                foreach (var field in Object.SerializedFields(target.GetType()))
                    if (field.Name == property.Name)
                    {
                        field.SetValue(target, Read(property.Value, field.FieldType));
                        break;
                    }
        }

        private static object Read(JsonElement json, Type type)
        {
            if (json.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return json.GetString();
            if (type == typeof(bool)) return json.GetBoolean();
            if (type.IsEnum) return json.ValueKind == JsonValueKind.String ? Enum.Parse(type, json.GetString()) : Enum.ToObject(type, json.GetInt64());
            if (type.IsPrimitive) return Convert.ChangeType(json.GetDouble(), type, CultureInfo.InvariantCulture);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (var item in json.EnumerateArray()) items.Add(Read(item, elementType));
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            var value = Activator.CreateInstance(type, true);
            Fill(value, json);
            return value;
        }
    }

    public static class Application
    {

        public static event Action quitting;

        // Saves the prefs and tells the host (which ends the run).
        public static void Quit()
        {
            PlayerPrefs.Save();
            quitting?.Invoke();
        }
    }
}
