// Stand-in for Unity (UnityEngine.JsonUtility): written from the game's calls; Newtonsoft.Json under Unity's field rules.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        });

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                serializer.Serialize(w, obj);
            return text.ToString();
        }

        public static T FromJson<T>(string json)
        {
            var obj = Activator.CreateInstance(typeof(T), true);
            FromJsonOverwrite(json, obj);
            return (T)obj;
        }

        // Unity reports bad JSON as ArgumentException; the game catches that.
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            try { using (var r = new JsonTextReader(new StringReader(json))) serializer.Populate(r, objectToOverwrite); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    // Unity's rules: fields only (public or [SerializeField], not static/readonly/[NonSerialized]) of serializable
    // types; stand-in value types and classes keep all their fields. UnityEngine.Object fields hold asset paths.
    sealed class UnityContractResolver : DefaultContractResolver
    {
        static bool Engine(Type t) => (t.Namespace ?? "").StartsWith("UnityEngine");
        static bool Serializable(Type t)
        {
            if (t.IsArray) t = t.GetElementType();
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) t = t.GetGenericArguments()[0];
            return !t.IsGenericType && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t)
                && (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || Engine(t) || t.IsSerializable);
        }

        protected override List<MemberInfo> GetSerializableMembers(Type type)
        {
            var list = new List<MemberInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsNotSerialized && !f.IsInitOnly && Serializable(f.FieldType)
                        && (f.IsPublic || f.IsDefined(typeof(SerializeField)) || Engine(t))));
            return list;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);
            p.Readable = p.Writable = true;
            var t = p.PropertyType;
            if (typeof(Object).IsAssignableFrom(t)) p.Converter = AssetPath.Instance;
            else if (typeof(Object).IsAssignableFrom(t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : t))
                p.ItemConverter = AssetPath.Instance;
            return p;
        }
    }

    sealed class AssetPath : JsonConverter
    {
        internal static readonly AssetPath Instance = new AssetPath();
        public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
        /// <summary>
        /// Unity writes an object holding the instance ID here instead of a path string.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(Resources.PathOf((Object)value));
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.String) return Resources.Load((string)reader.Value, objectType);
            reader.Skip();
            return null;
        }
    }
}
