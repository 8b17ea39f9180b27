// Stand-in for Unity's UI system: the canvas walk, graphic raycasts, colour fades, layout, and the player's display of the UI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    static class UiWorld
    {
        internal static readonly List<Selectable> selectables = new List<Selectable>();
        internal static readonly HashSet<CanvasRenderer> fading = new HashSet<CanvasRenderer>();

        internal static void BeginFrame()
        {
            foreach (var s in selectables.ToArray()) if (s) s.Recheck();
            fading.RemoveWhere(r => !r || r.Step());
        }

        internal static void Layout()
        {
            var fitters = Object.FindObjectsByType<ContentSizeFitter>(FindObjectsSortMode.None);
            for (int i = fitters.Length - 1; i >= 0; i--) fitters[i].Fit();
        }

        static Camera CameraOf(Canvas c) => c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera ? c.worldCamera : Camera.main;
        internal static Camera EventCamera(Component c)
        {
            var all = c.gameObject.GetComponentsInParent<Canvas>(true);
            return all.Length > 0 ? CameraOf(all[all.Length - 1]) : null;
        }

        // One visited object of an enabled canvas: its world matrix, rect, canvas, sorting and inherited CanvasGroup state.
        internal struct Node
        {
            public Transform t;
            public Matrix4x4 m;
            public Rect rect;
            public bool isRect, overlay, blocks;
            public Canvas canvas;
            public Camera cam;
            public int sort, index;
            public float alpha;
            public Vector2 Point(float x, float y)
            {
                var w = m.MultiplyPoint3x4(new Vector3(x, y));
                return overlay || cam == null ? (Vector2)w : (Vector2)cam.WorldToScreenPoint(w);
            }
            public Vector2[] Corners => new[] { Point(rect.xMin, rect.yMin), Point(rect.xMin, rect.yMax), Point(rect.xMax, rect.yMax), Point(rect.xMax, rect.yMin) };
        }

        // Active objects under enabled root canvases, depth first: a later node is drawn over an earlier one.
        internal static List<Node> Walk()
        {
            var list = new List<Node>();
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!c.isRootCanvas) continue;
                bool overlay = c.renderMode == RenderMode.ScreenSpaceOverlay;
                var t = c.transform;
                Visit(t, new Node
                {
                    m = t.localToWorldMatrix, rect = t is RectTransform r ? r.rect : default, isRect = t is RectTransform, canvas = c, overlay = overlay,
                    cam = CameraOf(c), sort = c.sortingOrder, alpha = 1, blocks = true
                }, list);
            }
            return list;
        }

        static void Visit(Transform t, Node n, List<Node> list)
        {
            if (t.GetComponent<Canvas>() is Canvas c)
            {
                if (!c.enabled) return;
                n.canvas = c;
            }
            foreach (var g in t.GetComponents<CanvasGroup>())
                if (g.enabled) { n.alpha *= g.alpha; n.blocks &= g.blocksRaycasts; }
            n.t = t;
            n.index = list.Count;
            list.Add(n);
            Rect? parent = n.isRect ? n.rect : (Rect?)null;
            foreach (var child in t.children)
            {
                if (!child.gameObject.activeSelf) continue;
                var k = n;
                var r = child as RectTransform;
                k.isRect = r != null;
                k.rect = r != null ? r.RectIn(parent) : default;
                k.m = n.m * Matrix4x4.TRS(r != null ? r.LocalIn(parent) : child.localPosition, child.localRotation, child.localScale);
                Visit(child, k, list);
            }
        }

        internal static void Raycast(Vector2 p, List<RaycastResult> results)
        {
            results.Clear();
            var hits = new List<(Node n, Graphic g)>();
            foreach (var n in Walk())
            {
                if (!n.blocks || !n.isRect) continue;
                var rc = n.canvas.GetComponent<GraphicRaycaster>();
                if (!rc || !rc.enabled) continue;
                // A hit is any point inside the graphic's quad; Unity's Graphic.Raycast also asks
                // raycast filters on the object and its parents, such as an Image's alpha
                // threshold, which can reject the point.
                foreach (var g in n.t.GetComponents<Graphic>())
                    if (g.enabled && g.raycastTarget && Inside(n.Corners, p)) hits.Add((n, g));
            }
            results.AddRange(hits.OrderByDescending(h => h.n.overlay).ThenByDescending(h => h.n.sort).ThenByDescending(h => h.n.index)
                .Select(h => new RaycastResult { gameObject = h.g.gameObject }));
        }

        static bool Inside(Vector2[] q, Vector2 p)
        {
            bool pos = false, neg = false; float area = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = q[i], b = q[(i + 1) % 4];
                float cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
                pos |= cross > 0; neg |= cross < 0;
                area += a.x * b.y - b.x * a.y;
            }
            return Math.Abs(area) > 1e-6f && !(pos && neg);
        }

        // ---------- the player's display ----------
        static string TextOf(Graphic g) => g is Text t ? TextSize.Plain(t.text, t.supportRichText) : g is TMP_Text m ? TextSize.Plain(m.text, true) : null;
        static Graphic Caption(Button b) => b.GetComponentsInChildren<Graphic>().FirstOrDefault(g => g.enabled && TextOf(g) != null);
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");

        // Centre and size on screen, rounded; false when the object has no rect or lies wholly off the screen.
        static bool Box(Node n, out int x, out int y, out int w, out int h)
        {
            var q = n.Corners;
            float x0 = q.Min(v => v.x), x1 = q.Max(v => v.x), y0 = q.Min(v => v.y), y1 = q.Max(v => v.y);
            var c = n.Point(n.rect.center.x, n.rect.center.y);
            x = Mathf.RoundToInt(c.x); y = Mathf.RoundToInt(c.y); w = Mathf.RoundToInt(x1 - x0); h = Mathf.RoundToInt(y1 - y0);
            return n.isRect && x1 >= 0 && x0 <= Screen.width && y1 >= 0 && y0 <= Screen.height;
        }

        // Visible texts and buttons (and sliders), top to bottom then left to right; a button's caption is shown in its line.
        internal static IEnumerable<string> Lines()
        {
            Layout();
            var nodes = Walk();
            var lines = new List<(int y, int x, string s)>();
            var captions = new HashSet<Graphic>();
            foreach (var n in nodes)
            {
                if (n.alpha <= 0 || !Box(n, out var x, out var y, out var w, out var h)) continue;
                foreach (var s in n.t.GetComponents<Selectable>())
                    if (s.enabled && s is Button b)
                    {
                        var cap = Caption(b);
                        if (cap) captions.Add(cap);
                        lines.Add((y, x, $"button \"{Esc(cap ? TextOf(cap) : "")}\" [{(b.IsInteractable() ? "on" : "off")}]{(EventSystems.EventSystem.current && EventSystems.EventSystem.current.currentSelectedGameObject == b.gameObject ? " selected" : "")} @{x},{y} {w}x{h}"));
                    }
                    else if (s.enabled && s is Slider sl)
                        lines.Add((y, x, $"slider \"{Esc(sl.name)}\" {sl.value.ToString("0.##", CultureInfo.InvariantCulture)} @{x},{y} {w}x{h}"));
            }
            foreach (var n in nodes)
            {
                if (n.alpha <= 0 || !Box(n, out var x, out var y, out _, out _)) continue;
                foreach (var g in n.t.GetComponents<Graphic>())
                    if (g.enabled && !captions.Contains(g) && TextOf(g) is string text && text.Trim().Length > 0)
                        lines.Add((y, x, $"text \"{Esc(text)}\" @{x},{y}"));
            }
            return lines.OrderByDescending(l => l.y).ThenBy(l => l.x).Select(l => l.s).ToList();
        }

        // The centre of the top-most on-screen object named so, or of a button captioned so (visible ones first).
        internal static Vector2? Locate(string name)
        {
            foreach (var n in Walk().OrderByDescending(n => n.alpha > 0).ThenByDescending(n => n.overlay).ThenByDescending(n => n.sort).ThenByDescending(n => n.index))
            {
                if (!Box(n, out var x, out var y, out _, out _)) continue;
                var cap = n.t.GetComponent<Button>() is Button b ? Caption(b) : null;
                if (n.t.name == name || cap && string.Equals(TextOf(cap).Trim(), name, StringComparison.OrdinalIgnoreCase)) return new Vector2(x, y);
            }
            return null;
        }
    }
}
