// Stand-in for Unity (UnityEngine.UI graphics, mesh effects, CanvasScaler, GraphicRaycaster, ContentSizeFitter): written from the game's calls; draws nothing.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { PreRender }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_Default;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Material m_Material;
        public Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get => m_Material ? m_Material : s_Default ? s_Default : s_Default = new Material { name = "Default UI Material" }; set => m_Material = value; }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        /// <summary>
        /// An empty body here; in Unity this marks the graphic for a mesh rebuild at the next
        /// canvas update, so here the mesh changes only when Rebuild is called.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        internal virtual float PreferredHeight => 0;

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            canvasRenderer.Fade(targetColor, duration, ignoreTimeScale, useAlpha);

        public virtual void Rebuild(CanvasUpdate update)
        {
            // Every graphic, Image and Text included, gets one quad over its rect in its colour;
            // Unity's Image builds sliced or filled geometry from its sprite, and Unity's Text
            // builds one quad per glyph.
            var vh = new VertexHelper();
            var r = rectTransform.rect; Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
            foreach (var effect in GetComponents<BaseMeshEffect>()) if (effect.enabled) effect.ModifyMesh(vh);
            var mesh = canvasRenderer.GetMesh();
            if (!mesh) mesh = new Mesh();
            vh.FillMesh(mesh);
            canvasRenderer.SetMesh(mesh);
        }
    }

    public class Image : Graphic
    {
        public enum Type { Sliced = 1, Filled }
        public enum FillMethod { Vertical, Radial360 }
        float m_FillAmount = 1;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public override Texture mainTexture => sprite ? sprite.texture : base.mainTexture;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public override Texture mainTexture => texture ? texture : base.mainTexture;
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1;
        public float preferredWidth => TextSize.Width(m_Text, fontSize, supportRichText);
        public float preferredHeight => TextSize.Height(m_Text, fontSize, lineSpacing, rectTransform.rect.width, supportRichText);
        internal override float PreferredHeight => preferredHeight;
    }

    // There are no fonts: a character is taken as 0.55 em wide and a line as 1.2 em high.
    static class TextSize
    {
        const float Char = .55f, Line = 1.2f;
        internal static string Plain(string s, bool rich) => rich ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? "";
        internal static float Width(string s, float size, bool rich)
        {
            float w = 0;
            foreach (var l in Plain(s, rich).Split('\n')) w = Mathf.Max(w, l.Length * Char * size);
            return w;
        }
        internal static float Height(string s, float size, float spacing, float wrap, bool rich)
        {
            s = Plain(s, rich);
            if (s.Length == 0) return 0;
            int lines = 0;
            foreach (var l in s.Split('\n')) lines += wrap > 0 ? Lines(l, wrap / (Char * size)) : 1;
            return lines * size * Line * spacing;
        }
        static int Lines(string line, float max)
        {
            int n = 1; float used = 0;
            foreach (var word in line.Split(' '))
            {
                if (used > 0 && used + 1 + word.Length > max) { n++; used = 0; }
                used += (used > 0 ? 1 : 0) + word.Length;
                while (used > max && max >= 1) { n++; used -= MathF.Floor(max); }
            }
            return n;
        }
    }

    public class VertexHelper
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (var i in indices) stream.Add(verts[i]); }
        public void AddUIVertexTriangleStream(List<UIVertex> stream) { foreach (var v in stream) { indices.Add(verts.Count); verts.Add(v); } }
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            mesh.vertices = verts.ConvertAll(v => v.position).ToArray();
            mesh.colors = verts.ConvertAll(v => (Color)v.color).ToArray();
            mesh.uv = verts.ConvertAll(v => v.uv0).ToArray();
            mesh.triangles = indices.ToArray();
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        [NonSerialized] Graphic m_Graphic;
        protected Graphic graphic => m_Graphic ? m_Graphic : m_Graphic = GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        /// <summary>
        /// Leaves the mesh unchanged, unlike Unity, where Shadow adds an offset copy of the
        /// vertices in effectColor and Outline adds four such copies.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
        internal float Factor => uiScaleMode != ScaleMode.ScaleWithScreenSize ? 1
            : MathF.Pow(2, Mathf.Lerp(MathF.Log2(Screen.width / referenceResolution.x), MathF.Log2(Screen.height / referenceResolution.y), matchWidthOrHeight));
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode verticalFit { get; set; }

        internal void Fit()
        {
            // Sizes only vertically, and only when UiWorld.Layout calls Fit; Unity's fitter also
            // has a horizontal fit and runs during layout rebuilds.
            if (verticalFit == FitMode.Unconstrained) return;
            var rt = (RectTransform)transform;
            var g = GetComponent<Graphic>();
            float parent = rt.parent is RectTransform p ? p.rect.height : 0;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, (g ? g.PreferredHeight : 0) - parent * (rt.anchorMax.y - rt.anchorMin.y));
        }
    }
}
