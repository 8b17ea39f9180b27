// Stand-in for Unity (UnityEngine.Resources): written from the game's calls. Root: $UNITY_RESOURCES, else Resources/
// beside the program. A ScriptableObject is <path>.json of the fields it sets; art is an empty placeholder file
// <path>.<any extension> that loads as a blank object of the asked type. No file: null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        static string Root => Environment.GetEnvironmentVariable("UNITY_RESOURCES") is { Length: > 0 } r ? r
            : Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(Path.ChangeExtension(path, null));

        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var key = (path, type);
            if (cache.TryGetValue(key, out var found) && (found is null || found)) return found;
            string full = Path.Combine(Root, path), dir = Path.GetDirectoryName(full), name = Path.GetFileName(full);
            Object made = null;
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (!File.Exists(full + ".json")) return cache[key] = null;
                made = cache[key] = (Object)Activator.CreateInstance(type, true);
                made.name = name;
                JsonUtility.FromJsonOverwrite(File.ReadAllText(full + ".json"), made);
                World.Invoke(made, "Awake");
                World.Invoke(made, "OnEnable");
            }
            else if (!type.IsAbstract && !typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type)
                && Directory.Exists(dir) && Directory.GetFiles(dir).Any(f => Path.GetFileNameWithoutExtension(f) == name))
            {
                made = (Object)Activator.CreateInstance(type, true);
                made.name = name;
            }
            return cache[key] = made;
        }

        internal static string PathOf(Object asset) => asset is null ? null : cache.FirstOrDefault(p => ReferenceEquals(p.Value, asset)).Key.Item1;
    }
}
