// Stand-in for Unity (UnityEngine.PlayerPrefs): written from the game's calls; keeps the keys in a JSON file
// ($UNITY_PLAYERPREFS, else <local app data>/Solnorel/playerprefs.json), loaded on first use, written by Save and at quit.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static string loadedPath;

        static string FilePath => Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS") is { Length: > 0 } p ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solnorel", "playerprefs.json");

        static Dictionary<string, object> Prefs
        {
            get
            {
                // When the path from UNITY_PLAYERPREFS changes between calls, keys not yet saved
                // are dropped and the other file is read in their place; Unity keeps one store for
                // the whole run.
                if (prefs != null && loadedPath == FilePath) return prefs;
                if (loadedPath == null) Application.quitting += Save;
                loadedPath = FilePath;
                prefs = null;
                if (File.Exists(FilePath)) prefs = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath));
                return prefs ??= new Dictionary<string, object>();
            }
        }

        static object Get(string key) => Prefs.TryGetValue(key, out var v) ? v : null;
        public static int GetInt(string key, int defaultValue = 0) => Get(key) is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key) switch { float f => f, double d => (float)d, _ => defaultValue };
        public static string GetString(string key, string defaultValue = "") => Get(key) as string ?? defaultValue;
        public static void SetInt(string key, int value) => Prefs[key] = (long)value;
        public static void SetFloat(string key, float value) => Prefs[key] = value;
        public static void SetString(string key, string value) => Prefs[key] = value ?? "";
        public static bool HasKey(string key) => Prefs.ContainsKey(key);
        public static void DeleteKey(string key) => Prefs.Remove(key);
        public static void DeleteAll() => Prefs.Clear();

        public static void Save()
        {
            var path = Path.GetFullPath(FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(Prefs, Formatting.Indented));
        }
    }
}
