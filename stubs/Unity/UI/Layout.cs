// Stand-in for Unity (UnityEngine.RectTransform, RectTransformUtility, Canvas, CanvasGroup, CanvasRenderer): written from the game's calls; draws nothing.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has ScreenSpaceCamera, so WorldSpace is 1 here but 2 in Unity; ints cast to this
    /// enum give other modes.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }
    /// <summary>
    /// These five anchors are numbered consecutively, so MiddleLeft is 1 here but 3 in Unity, and
    /// anchors such as UpperCenter are missing.
    /// </summary>
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight, LowerRight }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Overflow }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;
    }

    // The rect follows from anchors, pivot, size and anchored position within the parent's rect, on demand; the
    // local position is derived from it. A root overlay canvas is sized and scaled to the screen by its scale factor.
    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = Half, m_AnchorMax = Half, m_Pivot = Half, m_SizeDelta = new Vector2(100, 100), m_Pos;
        float m_Z;
        static Vector2 Half => new Vector2(.5f, .5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 anchoredPosition { get => m_Pos; set => m_Pos = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(m_Pos.x, m_Pos.y, m_Z); set { m_Pos = value; m_Z = value.z; } }
        public Vector2 offsetMin
        {
            get => m_Pos - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { var d = value - offsetMin; m_SizeDelta -= d; m_Pos += Vector2.Scale(d, Vector2.one - m_Pivot); }
        }
        public Vector2 offsetMax
        {
            get => m_Pos + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { var d = value - offsetMax; m_SizeDelta += d; m_Pos += Vector2.Scale(d, m_Pivot); }
        }
        public Rect rect => RectIn(ParentRect);
        public override Vector3 localPosition
        {
            get => LocalIn(ParentRect);
            set
            {
                if (Overlay() != null) return;
                var p = ParentRect;
                m_Pos = (Vector2)value - (p.HasValue ? AnchorRef(p.Value) : Vector2.zero);
                m_Z = value.z;
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect; var m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin));
            corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax));
            corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax));
            corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin));
        }

        Rect? ParentRect => parentRef is RectTransform p ? p.rect : (Rect?)null;
        Canvas Overlay() => owner != null && owner.GetComponent<Canvas>() is Canvas c && c.renderMode == RenderMode.ScreenSpaceOverlay && c.isRootCanvas ? c : null;
        Vector2 AnchorRef(Rect p) => new Vector2(p.x + p.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
            p.y + p.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));

        bool Drive(Canvas o)
        {
            if (o == null) return false;
            float f = o.scaleFactor;
            m_LocalScale = new Vector3(f, f, f);
            m_LocalRotation = Quaternion.identity;
            return true;
        }

        internal Rect RectIn(Rect? parent)
        {
            var o = Overlay();
            var s = Drive(o) ? new Vector2(Screen.width, Screen.height) / o.scaleFactor
                : parent.HasValue ? Vector2.Scale(parent.Value.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta : m_SizeDelta;
            return new Rect(-m_Pivot.x * s.x, -m_Pivot.y * s.y, s.x, s.y);
        }

        internal Vector3 LocalIn(Rect? parent)
        {
            if (Drive(Overlay())) return new Vector3(Screen.width * m_Pivot.x, Screen.height * m_Pivot.y, 0);
            var a = parent.HasValue ? AnchorRef(parent.Value) : Vector2.zero;
            return new Vector3(a.x + m_Pos.x, a.y + m_Pos.y, m_Z);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 world = screenPoint;
            if (cam != null) world = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.WorldToScreenPoint(rect.position).z));
            localPoint = rect.InverseTransformPoint(world);
            // Always true here; Unity returns false when the camera's ray through the point misses
            // the rect's plane.
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public float scaleFactor => GetComponent<CanvasScaler>() is CanvasScaler s && s.enabled ? s.Factor : 1f;
        /// <summary>
        /// Only runs the content size fitters, unlike Unity, which also performs pending layout and
        /// graphic rebuilds on every canvas.
        /// </summary>
        public static void ForceUpdateCanvases() => UiWorld.Layout();
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        internal static (float alpha, bool interactable) Of(Transform t)
        {
            float a = 1; bool i = true;
            for (; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled) { a *= g.alpha; i &= g.interactable; }
            return (a, i);
        }
    }

    // The colour a Selectable's tint gives a graphic; a cross-fade moves it over time (UiWorld steps the fades).
    public sealed class CanvasRenderer : Component
    {
        [NonSerialized] Color color = Color.white, from, to;
        [NonSerialized] float start, length;
        [NonSerialized] bool unscaled;
        [NonSerialized] Mesh mesh;

        public Color GetColor() => color;
        public void SetColor(Color c) { color = c; UiWorld.fading.Remove(this); }
        public float GetInheritedAlpha() => CanvasGroup.Of(transform).alpha;
        public void SetMesh(Mesh m) => mesh = m;
        public Mesh GetMesh() => mesh;

        float Now => unscaled ? Time.unscaledTime : Time.time;
        internal void Fade(Color target, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (!useAlpha) target.a = color.a;
            if (duration <= 0 || color == target) { SetColor(target); return; }
            from = color; to = target; length = duration; unscaled = ignoreTimeScale; start = Now;
            UiWorld.fading.Add(this);
        }
        internal bool Step()
        {
            float t = (Now - start) / length;
            color = Color.Lerp(from, to, t);
            return t >= 1;
        }
    }
}
