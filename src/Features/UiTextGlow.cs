/*
 * Draws the glow while a UI Graphic's mesh is rebuilt: ModifyMesh reads its triangle stream,
 * prepends tinted, offset copies ring by ring, and writes the result back. Attach adds or reuses
 * the component, sets its look and gives it a phase derived from its instance ID. Update samples
 * FlameDance each frame and marks the vertices dirty only when the brightness factor moves enough,
 * so the mesh is rebuilt only then.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.Features
{
    // Светящийся ореол вокруг текста UI.
    //
    // Эффект кладёт под каждый глиф его копии, сдвинутые по кругу в несколько колец:
    // та же геометрия и та же текстура атласа, исходные вершины не меняются.
    //
    // Цвет ореола по умолчанию тёплый, как пламя свечи.
    [RequireComponent(typeof(Graphic))]
    public sealed class UiTextGlow : BaseMeshEffect
    {
        public Color color = new Color(1.00f, 0.62f, 0.26f, 1f);

        [Tooltip("Сила свечения.")]
        [Range(0f, 1f)]
        public float strength = 0.6f;

        [Tooltip("Ширина каймы, пикселей.")]
        [Range(0f, 20f)]
        public float radius = 7f;

        [Range(1, 4)]
        public int rings = 3;

        [Range(4, 16)]
        public int directions = 12;

        [Tooltip("Лёгкое дыхание в такт пламени.")]
        [Range(0f, 0.3f)]
        public float pulse = 0.08f;

        /// <summary>
        /// Per-instance offset into the flame clock; it is set only in Attach, so a glow added
        /// another way starts at zero.
        /// </summary>
        private float phase;
        /// <summary>
        /// Brightness factor used by ModifyMesh; it starts at 1, so the glow shows at full strength
        /// before the first pulse sample.
        /// </summary>
        private float dance = 1f;

        /// <summary>
        /// Shared by every instance to avoid allocating on each rebuild; their contents are
        /// meaningful only inside one ModifyMesh call.
        /// </summary>
        private static readonly List<UIVertex> source = new List<UIVertex>();
        private static readonly List<UIVertex> result = new List<UIVertex>();

        public static UiTextGlow Attach(Graphic target, Color color, float strength, float radius)
        {
            if (!target) return null;
            UiTextGlow glow = target.GetComponent<UiTextGlow>();
            if (!glow) glow = target.gameObject.AddComponent<UiTextGlow>();
            glow.color = color;
            glow.strength = strength;
            glow.radius = radius;
            // Masking the ID to its low 8 bits gives 0 to 255, so the phase lies between 0 and
            // about 7.9; a masked value of 100 gives 3.1.
            glow.phase = (glow.GetInstanceID() & 0xFF) * 0.031f;
            if (glow.graphic) glow.graphic.SetVerticesDirty();
            return glow;
        }

        private void Update()
        {
            if (pulse <= 0f || !graphic) return;
            float next = FlameDance.Light(FlameDance.Clock, phase, pulse);
            // Changes smaller than 0.01 are dropped, so a steady flame does not force a mesh
            // rebuild every frame.
            if (Mathf.Abs(next - dance) < 0.01f) return;
            dance = next;
            graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || strength <= 0f || radius <= 0f) return;

            source.Clear();
            // The stream is a flat triangle list, three vertices per triangle, so copies can be
            // appended in any order and written back with AddUIVertexTriangleStream.
            vh.GetUIVertexStream(source);
            int count = source.Count;
            if (count == 0) return;

            result.Clear();
            // Внешние кольца идут первыми, исходная геометрия — последней:
            // буквы остаются поверх ореола.
            for (int ring = rings; ring >= 1; ring--)
            {
                // With rings 3, radius 7 and strength 0.6 at dance 1, ring 3 sits 7 pixels out at
                // alpha 0.6·0.11·0.4 ≈ 0.026, and ring 1 sits 2.33 pixels out at 0.6·0.11·0.9 ≈
                // 0.059, so inner rings are brighter.
                float t = ring / (float)rings;
                float distance = radius * t;
                float alpha = strength * dance * 0.11f * (1.15f - 0.75f * t);
                // Odd rings are turned by half an angular step, π/12 for 12 directions, so their
                // copies fall between those of the even rings.
                float twist = (ring & 1) * Mathf.PI / directions;
                for (int d = 0; d < directions; d++)
                {
                    float angle = twist + d * Mathf.PI * 2f / directions;
                    Vector3 offset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                    for (int i = 0; i < count; i++)
                    {
                        UIVertex vertex = source[i];
                        vertex.position += offset;
                        // Scaling by the source vertex alpha makes faded text glow less; the sum
                        // is clamped, since it can exceed 1.
                        float a = alpha * (vertex.color.a / 255f) * color.a;
                        vertex.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(a));
                        result.Add(vertex);
                    }
                }
            }
            // A quad of 6 vertices becomes 6·12·3 + 6 = 222 vertices with the default rings and
            // directions.
            result.AddRange(source);

            vh.Clear();
            vh.AddUIVertexTriangleStream(result);
        }
    }
}
