/*
 * Supplies the parchment-and-ink palette and a font lookup. It also provides three sprites that
 * are drawn pixel by pixel on first access and then cached in static fields, plus helpers that
 * build UI objects in code. Box creates a bare RectTransform that the other builders add
 * components to. Panel uses the sliced Rounded sprite, and MakeButton and MakeSlider combine
 * Panel, Label and Border into working controls. Place and Stretch are extension methods that
 * position the results, and OverlayCanvas creates a standalone screen-space canvas to hold them.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Solnorel.Features
{
    /// <summary>Цвета пергамента/чернил и крошечная библиотека UI-примитивов (всё строится кодом, без префабов).</summary>
    public static class UiKit
    {
        /// <summary>
        /// Paper and Night are slightly translucent; the other palette colours are opaque.
        /// </summary>
        public static readonly Color Paper = new Color(0.93f, 0.87f, 0.74f, 0.98f);
        public static readonly Color PaperDark = new Color(0.80f, 0.71f, 0.55f, 1f);
        public static readonly Color Ink = new Color(0.13f, 0.095f, 0.06f, 1f);
        public static readonly Color InkSoft = new Color(0.33f, 0.25f, 0.16f, 1f);
        public static readonly Color Night = new Color(0.10f, 0.08f, 0.06f, 0.97f);
        public static readonly Color Gold = new Color(0.96f, 0.80f, 0.47f, 1f);
        public static readonly Color Cream = new Color(0.93f, 0.86f, 0.72f, 1f);
        public static readonly Color Loss = new Color(1.00f, 0.55f, 0.38f, 1f);
        public static readonly Color Gain = new Color(1.00f, 0.86f, 0.42f, 1f);

        /// <summary>Шрифт рядом со сценой: у встроенного Arial нет кириллицы — тексту нужен тот же шрифт,
        /// что уже стоит у текста в сцене.</summary>
        private static Font fallbackFont;
        public static Font FontFrom(Component root)
        {
            // The font of a Text under root is preferred, inactive children included, so new
            // labels match that part of the scene.
            var own = root ? root.GetComponentInChildren<Text>(true) : null;
            if (own && own.font) return own.font;
            if (!fallbackFont)
            {
                var any = Object.FindFirstObjectByType<Text>(FindObjectsInactive.Include);
                // The fallback is searched for once and cached: the first scene Text with a font,
                // or else the built-in LegacyRuntime font. Later calls with no Text of their own
                // reuse it without searching again.
                fallbackFont = any && any.font ? any.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            return fallbackFont;
        }

        // ---------- Скруглённый прямоугольник (9-slice sprite) ----------
        private static Sprite rounded;
        public static Sprite Rounded
        {
            get
            {
                // The sprite is built on first access, and every later call returns the same one.
                if (rounded) return rounded;
                const int size = 64; const float radius = 22f;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "UiKit Rounded" };
                tex.wrapMode = TextureWrapMode.Clamp;
                var pix = new Color32[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float cx = Mathf.Clamp(x + 0.5f, radius, size - radius);
                        float cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                        // d is the distance from the pixel centre to the nearest point of the
                        // inner square [22, 42]², so it is zero inside that square.
                        var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                        // Alpha stays full while d is at most radius - 0.5 and fades over one
                        // pixel after that. The edge-middle pixel (0, 32) has d 21.5 and stays
                        // opaque; the corner pixel (0, 0) has d about 30.4 and is transparent.
                        byte a = (byte)(Mathf.Clamp01(radius - d + 0.5f) * 255f);
                        pix[y * size + x] = new Color32(255, 255, 255, a);
                    }
                // Apply runs without mipmaps and with makeNoLongerReadable set, which drops the
                // CPU-side copy of the pixels after upload.
                tex.SetPixels32(pix); tex.Apply(false, true);
                // A 22-pixel border on every side makes this a 9-slice sprite: Image.Type.Sliced
                // stretches only the middle, so the corners keep their radius at any size.
                rounded = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                    SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
                rounded.name = "UiKit Rounded";
                return rounded;
            }
        }

        // ---------- Хвостик пузыря (треугольник) ----------
        private static Sprite tail;
        public static Sprite Tail
        {
            get
            {
                if (tail) return tail;
                const int size = 64;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "UiKit Tail" };
                tex.wrapMode = TextureWrapMode.Clamp;
                var pix = new Color32[size * size];
                // вершины треугольника: левый верхний угол и две точки на правом краю
                var top = new Vector2(0f, size);
                var rgtTop = new Vector2(size, 49.92f);
                var rgtBot = new Vector2(size, 11.52f);
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        var p = new Vector2(x + 0.5f, y + 0.5f);
                        // Inside returns only 0 or 1, so the tail has hard edges, unlike the other
                        // two sprites.
                        float a = Inside(p, top, rgtTop, rgtBot);
                        pix[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                tex.SetPixels32(pix); tex.Apply(false, true);
                tail = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
                tail.name = "UiKit Tail";
                return tail;
            }
        }

        private static float Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // Each edge test is a 2D cross product. p is inside when all three signs agree, which
            // works for either winding order, and a point exactly on an edge counts as inside.
            float Edge(Vector2 u, Vector2 v) => (v.x - u.x) * (p.y - u.y) - (v.y - u.y) * (p.x - u.x);
            float e1 = Edge(a, b), e2 = Edge(b, c), e3 = Edge(c, a);
            return (e1 <= 0f && e2 <= 0f && e3 <= 0f) || (e1 >= 0f && e2 >= 0f && e3 >= 0f) ? 1f : 0f;
        }

        // ---------- Мягкая точка (для сияний) ----------
        private static Sprite softDot;
        public static Sprite SoftDot
        {
            get
            {
                if (softDot) return softDot;
                const int size = 64;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "UiKit SoftDot" };
                tex.wrapMode = TextureWrapMode.Clamp;
                var pix = new Color32[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        var p = new Vector2(x + 0.5f, y + 0.5f);
                        // Distance from the centre, normalised so that 1 is the 32-pixel radius.
                        var d = Vector2.Distance(p, new Vector2(32f, 32f)) / 32f;
                        // Squaring the linear falloff concentrates light in the middle: d 0.5
                        // gives alpha 0.25, or 63 of 255. Pixels at or beyond the radius,
                        // including the corners, are fully transparent.
                        var a = Mathf.Clamp01(1f - d); a *= a;
                        pix[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                tex.SetPixels32(pix); tex.Apply(false, true);
                softDot = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
                softDot.name = "UiKit SoftDot";
                return softDot;
            }
        }

        // ---------- Построитель примитивов (RectTransform с прямоугольником под руку) ----------
        public static RectTransform Box(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5; // UI
            var rt = (RectTransform)go.transform;
            // worldPositionStays false keeps the new rect's default local position, rotation and
            // scale under the parent.
            rt.SetParent(parent, false);
            return rt;
        }

        public static RectTransform Place(this RectTransform r, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            // With both anchors at one point, sizeDelta is the absolute size. The pivot defaults
            // to the anchor, so anchor (1, 0) with pos (-20, 20) puts the box's bottom-right
            // corner 20 units in from the parent's bottom-right.
            r.anchorMin = r.anchorMax = anchor;
            r.pivot = pivot ?? anchor;
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return r;
        }

        public static RectTransform Stretch(this RectTransform r, float inset = 0f)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.pivot = new Vector2(0.5f, 0.5f);
            // Fills the parent with the same inset on all four sides; offsetMax is negative so the
            // top-right corner is pulled inward.
            r.offsetMin = new Vector2(inset, inset); r.offsetMax = new Vector2(-inset, -inset);
            return r;
        }

        public static Image Panel(string name, Transform parent, Color color, bool raycast = true)
        {
            var img = Box(name, parent).gameObject.AddComponent<Image>();
            // The sliced Rounded sprite keeps the corners rounded at any panel size.
            img.sprite = Rounded; img.type = Image.Type.Sliced; img.color = color; img.raycastTarget = raycast;
            return img;
        }

        public static Text Label(string name, Transform parent, Font font, string text, int size, Color color,
            TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            var t = Box(name, parent).gameObject.AddComponent<Text>();
            t.font = font; t.text = text; t.fontSize = size; t.color = color; t.alignment = anchor;
            // Labels never catch clicks, and text wraps to the rect's width but may run past its
            // height.
            t.raycastTarget = false; t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow; t.supportRichText = true;
            return t;
        }

        /// <summary>Тёмная тень под текстом (даёт глифу вес).</summary>
        public static Shadow Ink3D(GameObject go, float distance = 3f)
        {
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
            // Offset straight down by distance, with no horizontal shift.
            shadow.effectDistance = new Vector2(0f, -distance);
            return shadow;
        }

        public static Outline Border(GameObject go, Color color, float width = 2f)
        {
            var outline = go.AddComponent<Outline>();      // Outline, унаследованный от Shadow: тот же effectColor/effectDistance API
            outline.effectColor = color;
            // Outline draws the effect at ±width on both axes, so width 2 adds a 2-unit rim on
            // every side.
            outline.effectDistance = new Vector2(width, -width);
            return outline;
        }

        /// <summary>Кнопка на тёмной плашке с обрамлением и подписью по центру.</summary>
        public static Button MakeButton(string name, Transform parent, Font font, string caption,
            int fontSize, UnityAction onClick, Color? background = null, Color? textColor = null)
        {
            var image = Panel(name, parent, background ?? Night);
            Border(image.gameObject, new Color(0.59f, 0.44f, 0.25f, 0.85f), 2f);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            // The highlighted and selected tints exceed 1 and colorMultiplier is 1.2, so those
            // states brighten the panel instead of only dimming it.
            colors.normalColor = Color.white; colors.highlightedColor = new Color(1.25f, 1.15f, 1.0f);
            colors.pressedColor = new Color(0.75f, 0.68f, 0.55f); colors.selectedColor = new Color(1.15f, 1.08f, 1.0f);
            colors.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.5f); colors.colorMultiplier = 1.2f; colors.fadeDuration = 0.1f;
            button.colors = colors;
            // A null onClick leaves the button with no listener.
            if (onClick != null) button.onClick.AddListener(onClick);
            var label = Label("Label", image.transform, font, caption, fontSize, textColor ?? Cream, TextAnchor.MiddleCenter);
            // The caption fills the button except for a 6-unit inset.
            label.rectTransform.Stretch(6f);
            return button;
        }

        /// <summary>Слайдер (тонкая дорожка, круглая ручка) с каллбэком на float.</summary>
        public static Slider MakeSlider(string name, Transform parent, float value, UnityAction<float> onChange)
        {
            var root = Box(name, parent);
            var slider = root.gameObject.AddComponent<Slider>();
            var track = Panel("Track", root, new Color(0.25f, 0.19f, 0.12f, 1f));
            track.rectTransform.anchorMin = new Vector2(0f, 0.5f); track.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            track.rectTransform.sizeDelta = new Vector2(0f, 14f); track.rectTransform.anchoredPosition = Vector2.zero;
            var fillArea = Box("Fill Area", root);
            fillArea.anchorMin = new Vector2(0f, 0.5f); fillArea.anchorMax = new Vector2(1f, 0.5f);
            // Anchored across the full width with sizeDelta x -14, the fill area is 7 units
            // shorter at each end.
            fillArea.sizeDelta = new Vector2(-14f, 14f); fillArea.anchoredPosition = Vector2.zero;
            var fill = Panel("Fill", fillArea, new Color(0.93f, 0.66f, 0.30f, 1f), raycast: false);
            fill.rectTransform.sizeDelta = new Vector2(14f, 0f);
            var handleArea = Box("Handle Slide Area", root);
            handleArea.anchorMin = Vector2.zero; handleArea.anchorMax = Vector2.one;
            // The handle area is inset 14 units at each end, half the width of the 28-unit handle,
            // so at 0 or 1 the handle stays within the track.
            handleArea.offsetMin = new Vector2(14f, 0f); handleArea.offsetMax = new Vector2(-14f, 0f);
            var handle = Panel("Handle", handleArea, Cream);
            handle.rectTransform.sizeDelta = new Vector2(28f, 28f);
            Border(handle.gameObject, new Color(0.35f, 0.24f, 0.12f, 1f), 2f);
            slider.fillRect = fill.rectTransform; slider.handleRect = handle.rectTransform; slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight; slider.minValue = 0f; slider.maxValue = 1f; slider.value = value;
            // The listener is added after value is set, so setting the initial value does not
            // invoke onChange.
            if (onChange != null) slider.onValueChanged.AddListener(onChange);
            return slider;
        }

        /// <summary>ScreenSpaceOverlay-холст для вспомогательных UI: свой порядок отрисовки,
        /// свой рейкастер, масштаб от референса 1920×1080.</summary>
        public static Canvas OverlayCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.layer = 5;
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sortingOrder draws this canvas above other overlay canvases.
            canvas.sortingOrder = order;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 0.5 weights width-based and height-based scaling equally.
            scaler.matchWidthOrHeight = 0.5f;
            return canvas;
        }
        /// <summary>
        /// Runs act on each element in order; a null array throws.
        /// </summary>
        public static void Each<T>(this T[] items, System.Action<T> act) { foreach (var i in items) act(i); }
    }
}
