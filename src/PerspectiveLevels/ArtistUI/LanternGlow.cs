/*
 * Clones the template into a hidden per-component material and assigns it to the flame image.
 * Every frame, in edit and play mode, it pushes charge-driven brightness, glow, flicker, the
 * sprite's UV rect and a clock into that material. In play mode, Start also attaches a UiFireGlow
 * halo whose charge follows the same clamped value. OnDisable hands the template back to the image
 * and destroys the clone, and the next Refresh creates a fresh one.
 */
using UnityEngine;
using UnityEngine.UI;
using Solnorel.Features;

namespace Solnorel.PerspectiveLevels.ArtistUI
{
    /// Drives the lantern flame as one continuous effect: CPU owns the
    /// eased charge, the shader owns the flame and dark glow. There are no
    /// duplicate sprites to fight over exposure.
    [ExecuteAlways]
    public sealed class LanternGlow : MonoBehaviour
    {
        public Image flame;
        public Material effectTemplate;

        [Range(0f, 1f)] public float charge = 1f;
        [Range(0f, 2f)] public float lowBrightness = 0.25f;
        [Range(0f, 4f)] public float fullBrightness = 1.7f;
        [Range(0f, 0.24f)] public float glowRadius = 0.14f;
        [Range(0f, 8f)] public float flickerSpeed = 2.2f;

        [Tooltip("Мерцание в такт пламени факела.")]
        [Range(0f, 0.5f)] public float danceAmount = 0.12f;
        [Tooltip("Ореол вокруг пламени фонаря (как у огня в мире).")]
        [Range(0f, 2f)] public float haloIntensity = 0.6f;
        public Vector2 haloScale = new Vector2(3.2f, 2.6f);

        /// <summary>
        /// A per-component copy of effectTemplate, so the values set here go to the copy rather
        /// than the shared template asset.
        /// </summary>
        Material instance;
        UiFireGlow halo;

        public Material EffectMaterial => instance;

        void OnEnable() { Refresh(); }

        void Start()
        {
            // The halo is created only in play mode and only when haloIntensity is positive, so a
            // value of zero skips it entirely.
            if (!Application.isPlaying || !flame || haloIntensity <= 0f) return;
            halo = UiFireGlow.Attach(flame, new Color(1f, 0.6f, 0.24f, 1f),
                haloIntensity, haloScale);
            if (!halo || !flame.transform.parent) return;
            Transform under = flame.transform.parent.Find("Lantern body");
            if (under) halo.under = under;
        }

        void Update() { Refresh(); }

        public void Refresh()
        {
            if (!flame || !effectTemplate) return;
            if (!instance)
            {
                instance = new Material(effectTemplate) { hideFlags = HideFlags.HideAndDontSave };
            }
            flame.material = instance;

            instance.SetFloat("_Charge", Mathf.Clamp01(charge));
            // Brightness lerps from low to full by charge and is then scaled by the shared flame
            // dance. For example, charge 0.5 with the defaults gives 0.25 + 0.5 × 1.45 = 0.975
            // before the dance factor.
            instance.SetFloat("_Brightness", Mathf.Lerp(lowBrightness, fullBrightness, charge)
                * FlameDance.Light(FlameDance.Clock, 0f, danceAmount));
            instance.SetFloat("_GlowRadius", glowRadius);
            instance.SetFloat("_FlickerSpeed", flickerSpeed);
            // The sprite's outer UV rect is sent so that an atlas-packed sprite reports its own
            // region. Without a sprite, the whole 0–1 rect is sent.
            instance.SetVector("_UVRect", flame.sprite
                ? UnityEngine.Sprites.DataUtility.GetOuterUV(flame.sprite)
                : new Vector4(0f, 0f, 1f, 1f));
            if (halo) halo.charge = Mathf.Clamp01(charge);
            instance.SetFloat("_Clock", Time.time);
        }

        void OnDisable()
        {
            if (flame) flame.material = effectTemplate;
            if (instance)
            {
                // Destroy may only be called in play mode, while edit mode under ExecuteAlways
                // needs DestroyImmediate.
                if (Application.isPlaying) Destroy(instance);
                else DestroyImmediate(instance);
            }
            instance = null;
        }
    }
}
