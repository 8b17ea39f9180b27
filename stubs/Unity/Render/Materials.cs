// Stand-in for Unity (Shader, Material, MaterialPropertyBlock): written from the game's calls; shades nothing,
// keeps every property by name and by Shader.PropertyToID id alike.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
        public static Shader Find(string name) => found.TryGetValue(name, out var s) ? s : found[name] = new Shader { name = name };
        /// <summary>
        /// Both global setters drop their value, while Unity keeps a global shader value for every
        /// material that does not set its own.
        /// </summary>
        public static void SetGlobalFloat(int id, float v) { }
        public static void SetGlobalVectorArray(int id, Vector4[] v) { }
    }

    // What Material and MaterialPropertyBlock share: their values, kept by property id.
    public interface IPropertySheet { Dictionary<int, object> Values { get; } }

    public static class PropertySheetMethods
    {
        static int Id(string n) => Shader.PropertyToID(n);
        static T Get<T>(IPropertySheet s, int id) => s.Values.TryGetValue(id, out var v) && v is T t ? t : default;
        public static void SetFloat(this IPropertySheet s, int id, float v) => s.Values[id] = v;
        public static void SetFloat(this IPropertySheet s, string n, float v) => s.Values[Id(n)] = v;
        public static float GetFloat(this IPropertySheet s, string n) => Get<float>(s, Id(n));
        public static void SetInt(this IPropertySheet s, string n, int v) => s.Values[Id(n)] = (float)v;
        public static void SetColor(this IPropertySheet s, int id, Color v) => s.Values[id] = v;
        public static void SetColor(this IPropertySheet s, string n, Color v) => s.Values[Id(n)] = v;
        public static void SetVector(this IPropertySheet s, int id, Vector4 v) => s.Values[id] = v;
        public static void SetVector(this IPropertySheet s, string n, Vector4 v) => s.Values[Id(n)] = v;
        public static void SetMatrix(this IPropertySheet s, int id, Matrix4x4 v) => s.Values[id] = v;
        public static void SetTexture(this IPropertySheet s, int id, Texture v) => s.Values[id] = v;
        public static Texture GetTexture(this IPropertySheet s, int id) => Get<Texture>(s, id);
        public static void SetVectorArray(this IPropertySheet s, int id, Vector4[] v) => s.Values[id] = v.Clone();
        public static void SetVectorArray(this IPropertySheet s, string n, Vector4[] v) => s.Values[Id(n)] = v.Clone();
    }

    public class Material : Object, IPropertySheet
    {
        static readonly int MainTex = Shader.PropertyToID("_MainTex"), ColorId = Shader.PropertyToID("_Color");
        public Dictionary<int, object> Values { get; private set; } = new Dictionary<int, object>();
        public Material() { }
        /// <summary>
        /// The shader argument is ignored, and no Material here keeps a shader.
        /// </summary>
        public Material(Shader shader) { }
        public Material(Material source) { name = source.name; Values = new Dictionary<int, object>(source.Values); }
        public Texture mainTexture { get => this.GetTexture(MainTex); set => this.SetTexture(MainTex, value); }
        /// <summary>
        /// Unity asks the shader. Here any id that has been set counts, and _MainTex and _Color
        /// always count.
        /// </summary>
        public bool HasProperty(int id) => Values.ContainsKey(id) || id == MainTex || id == ColorId;
        public void SetTextureOffset(int id, Vector2 offset) { }
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock : IPropertySheet
    {
        public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();
        public void Clear() => Values.Clear();
    }
}
