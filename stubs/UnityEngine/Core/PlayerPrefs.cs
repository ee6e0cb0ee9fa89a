// Stand-in for the game engine: PlayerPrefs, kept in a JSON file under Application.persistentDataPath.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Typed values by key ("i", "f" or "s" and the value as text); every change is written to the file.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string[]> values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string[]> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string[]>();
                try
                {
                    if (File.Exists(FilePath))
                        values = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FilePath)) ?? values;
                }
                catch (JsonException) { }
                return values;
            }
        }

        /// <summary>
        /// Every set writes the whole file at once, as do DeleteKey and DeleteAll. Unity keeps
        /// changes in memory until Save is called or the application quits normally.
        /// </summary>
        static void Set(string key, string type, string value) { Values[key] = new[] { type, value }; Save(); }

        static bool TryGet(string key, string type, out string value)
        {
            value = null;
            if (!Values.TryGetValue(key, out var entry) || entry.Length != 2 || entry[0] != type) return false;
            value = entry[1];
            return true;
        }

        public static void SetInt(string key, int value) => Set(key, "i", value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "f", value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "s", value ?? "");

        public static int GetInt(string key, int defaultValue = 0) =>
            TryGet(key, "i", out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) =>
            TryGet(key, "f", out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;

        public static string GetString(string key, string defaultValue = "") => TryGet(key, "s", out string v) ? v : defaultValue;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
        public static void DeleteAll() { Values.Clear(); Save(); }

        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));

        internal static void ResetState() { values = null; }
    }
}
