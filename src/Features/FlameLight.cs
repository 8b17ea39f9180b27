using System.Collections.Generic;
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>Fire that touches the neighbouring sprites.
    ///
    /// At most 8 go into the shader at a time, the brightest of them, so any
    /// number can be put in the scene.</summary>
    [ExecuteAlways]
    public sealed class FlameLight : MonoBehaviour
    {
        public Color color = new Color(1f, 0.62f, 0.26f, 1f);
        [Min(0f)] public float intensity = 1.1f;
        [Min(0.1f)] public float radius = 5.5f;

        [Tooltip("Сила мерцания в такт пламени.")]
        [Range(0f, 1f)] public float flicker = 0.12f;

        [Tooltip("Scales intensity, e.g. from the torch charge. 0..1")]
        [Range(0f, 1f)] public float strength = 1f;

        public Vector3 offset = new Vector3(0f, 0.4f, 0f);

        [Tooltip("Рисовать ореол вокруг этого огня (вид — в Resources/FX/FireLook).")]
        public bool showHalo = true;

        static readonly List<FlameLight> all = new List<FlameLight>();
        static readonly Vector4[] positions = new Vector4[8];
        static readonly Vector4[] colors = new Vector4[8];
        static int lastFrame = -1;

        static readonly int PosId = Shader.PropertyToID("_PhonLightPos");
        static readonly int ColId = Shader.PropertyToID("_PhonLightColor");
        static readonly int CountId = Shader.PropertyToID("_PhonLightCount");

        float seed;
        FireHalo halo;

        void OnEnable()
        {
            if (!all.Contains(this)) all.Add(this);
            // The seed in 0..7 gives each light its own flicker phase; it stays the same for as
            // long as the instance lives.
            seed = Mathf.Abs(GetInstanceID() * 0.0137f) % 7f;

            if (showHalo && !halo) halo = FireHalo.Create(this);
        }

        void OnDisable()
        {
            all.Remove(this);
            // With no lights left, nothing calls Upload, so the count is cleared here or the
            // shader keeps stale lights.
            if (all.Count == 0) Shader.SetGlobalFloat(CountId, 0f);

            if (halo)
            {
                halo.Kill();
                halo = null;
            }
        }

        /// <summary>Intensity right now, with the shared flame pulse applied.</summary>
        public float Current => intensity * strength *
                                FlameDance.Light(FlameDance.Clock, seed, flicker);

        void LateUpdate()
        {
            // Only the first light to update each frame uploads for all of them.
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            Upload();
        }

        static void Upload()
        {
            // Destroyed lights can linger in the static list, so they are dropped before sorting.
            all.RemoveAll(l => !l);
            all.Sort((a, b) =>
            {
                // Ranking uses base brightness, without the flicker, so the chosen eight do not
                // swap every frame; instance id breaks ties steadily.
                var s = (b.intensity * b.strength).CompareTo(a.intensity * a.strength);
                return s != 0 ? s : a.GetInstanceID().CompareTo(b.GetInstanceID());
            });

            var n = Mathf.Min(8, all.Count);
            for (var i = 0; i < 8; i++)
            {
                if (i < n)
                {
                    var l = all[i];
                    var p = l.transform.position + l.offset;
                    positions[i] = new Vector4(p.x, p.y, p.z, l.radius);
                    colors[i] = new Vector4(l.color.r, l.color.g, l.color.b, l.Current);
                }
                else
                {
                    // Unused slots are zeroed so lights from a previous frame do not linger in the
                    // arrays.
                    positions[i] = Vector4.zero;
                    colors[i] = Vector4.zero;
                }
            }

            Shader.SetGlobalVectorArray(PosId, positions);
            Shader.SetGlobalVectorArray(ColId, colors);
            Shader.SetGlobalFloat(CountId, n);

            // The look lives in one asset, so any change reaches every level and
            // shows up while the game runs, not only after clicking the asset.
            FireLook.Current.Apply();
        }
    }
}
