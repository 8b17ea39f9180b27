// Stand-in for Unity (Renderer and its kinds, Mesh, MeshFilter, ParticleSystem, Animator, sprite shapes):
// written from the game's calls; draws nothing, keeps what it is given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple, Sliced }

    public class Renderer : Component
    {
        Material shared;
        [NonSerialized] bool ownMaterial;
        Dictionary<int, object> block = new Dictionary<int, object>();
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get => shared; set { shared = value; ownMaterial = false; } }
        public Material material
        {
            get
            {
                if (!ownMaterial && shared) { shared = new Material(shared) { name = shared.name + " (Instance)" }; ownMaterial = true; }
                return shared;
            }
            set { shared = value; ownMaterial = true; }
        }
        public void SetPropertyBlock(MaterialPropertyBlock b) => block = new Dictionary<int, object>(b?.Values ?? new Dictionary<int, object>());
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.Clear(); foreach (var kv in block) b.Values[kv.Key] = kv.Value; }
    }

    public class SpriteRenderer : Renderer
    {
        Vector2 sizeSet;
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size
        {
            get => drawMode != SpriteDrawMode.Simple && sizeSet != Vector2.zero ? sizeSet : sprite ? (Vector2)sprite.bounds.size : Vector2.zero;
            set => sizeSet = value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        Vector2[] uvs = Array.Empty<Vector2>();
        Color[] cols = Array.Empty<Color>();
        int[] tris = Array.Empty<int>();
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public Bounds bounds { get; set; }
        /// <summary>
        /// The submesh index is ignored, so each call replaces all triangles, whereas Unity keeps
        /// one triangle list per submesh.
        /// </summary>
        public void SetTriangles(IList<int> triangles, int submesh) => tris = triangles.ToArray();
        public void Clear() { verts = Array.Empty<Vector3>(); uvs = Array.Empty<Vector2>(); cols = Array.Empty<Color>(); tris = Array.Empty<int>(); }
        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Emit makes no particles here, unlike Unity, and it does not change isPlaying.
        /// </summary>
        public void Emit(int count) { }
    }

    public enum AnimatorControllerParameterType { Trigger = 9 }
    public class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; }
    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        /// <summary>
        /// The controller is always null, with no setter. parameters is always empty and SetTrigger
        /// does nothing, while Unity reads and drives the assigned controller.
        /// </summary>
        public RuntimeAnimatorController runtimeAnimatorController { get; }
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();
        public void SetTrigger(string name) { }
    }
}

namespace UnityEngine.U2D
{
    public enum ShapeTangentMode { Linear, Continuous }

    [Serializable]
    public class SplineControlPoint
    {
        public Vector3 position, leftTangent, rightTangent;
        public ShapeTangentMode mode;
        public float height = 1f;
    }

    [Serializable]
    public class Spline
    {
        public List<SplineControlPoint> points = new List<SplineControlPoint>();
        public bool isOpenEnded { get; set; } = true;
        public void Clear() => points.Clear();
        public int GetPointCount() => points.Count;
        public void InsertPointAt(int index, Vector3 point) => points.Insert(index, new SplineControlPoint { position = point });
        public Vector3 GetPosition(int i) => points[i].position;
        public void SetPosition(int i, Vector3 p) => points[i].position = p;
        public Vector3 GetLeftTangent(int i) => points[i].leftTangent;
        public void SetLeftTangent(int i, Vector3 t) => points[i].leftTangent = t;
        public Vector3 GetRightTangent(int i) => points[i].rightTangent;
        public void SetRightTangent(int i, Vector3 t) => points[i].rightTangent = t;
        public ShapeTangentMode GetTangentMode(int i) => points[i].mode;
        public void SetTangentMode(int i, ShapeTangentMode m) => points[i].mode = m;
        public float GetHeight(int i) => points[i].height;
        public void SetHeight(int i, float h) => points[i].height = h;
    }

    [RequireComponent(typeof(SpriteShapeRenderer))]
    public class SpriteShapeController : MonoBehaviour
    {
        public Spline spline { get; } = new Spline();
    }

    public class SpriteShapeRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }
}
