// Stand-in for Unity (Shader, Material, MaterialPropertyBlock): written from the game's calls; shades nothing,
// keeps every property by name and by Shader.PropertyToID id alike.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
        public static Shader Find(string name) => found.TryGetValue(name, out var s) ? s : found[name] = new Shader { name = name };
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        public static void SetGlobalFloat(string name, float v) => globals[PropertyToID(name)] = v;
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public static void SetGlobalVectorArray(int id, Vector4[] v) => globals[id] = v.Clone();
        public static Vector4[] GetGlobalVectorArray(int id) => globals.TryGetValue(id, out var v) ? (Vector4[])v : null;
    }

    // What Material and MaterialPropertyBlock share: their values, kept by property id.
    public interface IPropertySheet { Dictionary<int, object> Values { get; } }

    public static class PropertySheetMethods
    {
        static int Id(string n) => Shader.PropertyToID(n);
        static T Get<T>(IPropertySheet s, int id) => s.Values.TryGetValue(id, out var v) && v is T t ? t : default;
        public static void SetFloat(this IPropertySheet s, int id, float v) => s.Values[id] = v;
        public static void SetFloat(this IPropertySheet s, string n, float v) => s.Values[Id(n)] = v;
        public static float GetFloat(this IPropertySheet s, int id) => Get<float>(s, id);
        public static float GetFloat(this IPropertySheet s, string n) => Get<float>(s, Id(n));
        public static void SetInt(this IPropertySheet s, int id, int v) => s.Values[id] = (float)v;
        public static void SetInt(this IPropertySheet s, string n, int v) => s.Values[Id(n)] = (float)v;
        public static int GetInt(this IPropertySheet s, string n) => (int)Get<float>(s, Id(n));
        public static void SetColor(this IPropertySheet s, int id, Color v) => s.Values[id] = v;
        public static void SetColor(this IPropertySheet s, string n, Color v) => s.Values[Id(n)] = v;
        public static Color GetColor(this IPropertySheet s, int id) => Get<Color>(s, id);
        public static Color GetColor(this IPropertySheet s, string n) => Get<Color>(s, Id(n));
        public static void SetVector(this IPropertySheet s, int id, Vector4 v) => s.Values[id] = v;
        public static void SetVector(this IPropertySheet s, string n, Vector4 v) => s.Values[Id(n)] = v;
        public static Vector4 GetVector(this IPropertySheet s, int id) => Get<Vector4>(s, id);
        public static Vector4 GetVector(this IPropertySheet s, string n) => Get<Vector4>(s, Id(n));
        public static void SetMatrix(this IPropertySheet s, int id, Matrix4x4 v) => s.Values[id] = v;
        public static Matrix4x4 GetMatrix(this IPropertySheet s, int id) => Get<Matrix4x4>(s, id);
        public static void SetTexture(this IPropertySheet s, int id, Texture v) => s.Values[id] = v;
        public static void SetTexture(this IPropertySheet s, string n, Texture v) => s.Values[Id(n)] = v;
        public static Texture GetTexture(this IPropertySheet s, int id) => Get<Texture>(s, id);
        public static Texture GetTexture(this IPropertySheet s, string n) => Get<Texture>(s, Id(n));
        public static void SetVectorArray(this IPropertySheet s, int id, Vector4[] v) => s.Values[id] = v.Clone();
        public static void SetVectorArray(this IPropertySheet s, string n, Vector4[] v) => s.Values[Id(n)] = v.Clone();
        public static Vector4[] GetVectorArray(this IPropertySheet s, int id) => Get<Vector4[]>(s, id);
        public static bool HasProperty(this IPropertySheet s, int id) => s.Values.ContainsKey(id);
    }

    public class Material : Object, IPropertySheet
    {
        static readonly int MainTex = Shader.PropertyToID("_MainTex"), ColorId = Shader.PropertyToID("_Color");
        public Dictionary<int, object> Values { get; private set; } = new Dictionary<int, object>();
        public Shader shader { get; set; }
        public Material() { }
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) { name = source.name; shader = source.shader; Values = new Dictionary<int, object>(source.Values); }
        public Color color { get => Values.ContainsKey(ColorId) ? this.GetColor(ColorId) : Color.white; set => this.SetColor(ColorId, value); }
        public Texture mainTexture { get => this.GetTexture(MainTex); set => this.SetTexture(MainTex, value); }
        public bool HasProperty(int id) => Values.ContainsKey(id) || id == MainTex || id == ColorId;
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetTextureOffset(int id, Vector2 offset) => Values[~id] = offset;
        public Vector2 GetTextureOffset(int id) => Values.TryGetValue(~id, out var v) ? (Vector2)v : Vector2.zero;
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock : IPropertySheet
    {
        public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();
        public bool isEmpty => Values.Count == 0;
        public void Clear() => Values.Clear();
    }
}
