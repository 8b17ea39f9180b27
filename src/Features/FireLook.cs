/*
 * Keeps the fire's look settings in one asset, loaded from Resources/FX/FireLook. If that asset is
 * missing, a default instance stands in. Apply pushes the tint, boost, glow and bloom values to
 * global shader properties. It runs after the first scene loads, after each inspector edit, and
 * from FlameLight's shared upload every frame. The halo dials are not pushed here; FireHalo reads
 * them straight from Current.
 */
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>The dials for how the fire feels: how much it tints objects,
    /// how much it brightens them, and the bloom around everything bright.
    /// It lives in the project so it can be tuned without opening the scene.</summary>
    [CreateAssetMenu(menuName = "Фонарщик/Вид огня", fileName = "FireLook")]
    public sealed class FireLook : ScriptableObject
    {
        /// <summary>
        /// Global property ids shared with the shaders that read the fire look.
        /// </summary>
        static readonly int TintId = Shader.PropertyToID("_PhonFireTint");
        static readonly int BoostId = Shader.PropertyToID("_PhonFireBoost");
        static readonly int GlowId = Shader.PropertyToID("_PhonFireGlow");
        static readonly int BloomId = Shader.PropertyToID("_PhonBloom");
        static readonly int ThresholdId = Shader.PropertyToID("_PhonBloomThreshold");
        static readonly int RadiusId = Shader.PropertyToID("_PhonBloomRadius");

        static FireLook cached;
        static bool looked;

        public static FireLook Current
        {
            get
            {
                // Loads again when the cached object has been destroyed.
                if (!looked || !cached)
                {
                    cached = Resources.Load<FireLook>("FX/FireLook");
                    looked = true;
                }
                // With no asset, the field defaults below take effect. The instance is cached, so
                // later reads return it.
                if (!cached) cached = CreateInstance<FireLook>();
                return cached;
            }
        }

        /// <summary>
        /// The Range limits only bound the inspector sliders. Values set from code are not clamped
        /// here.
        /// </summary>
        [Header("Предметы в свете огня")]
        [Tooltip("Насколько цвет предмета смешивается с цветом огня (наложение, как режим слоя Overlay).")]
        [Range(0f, 1f)] public float tint = 0.55f;
        [Tooltip("Насколько освещённое становится ярче.")]
        [Range(0f, 3f)] public float boost = 0.55f;
        [Tooltip("Свечение самых освещённых мест (уходит в блум).")]
        [Range(0f, 2f)] public float glow = 0.22f;

        /// <summary>
        /// haloSize multiplies the light's radius. At zero the halo is hidden.
        /// </summary>
        [Header("Ореол вокруг огня")]
        [Tooltip("Размер ореола в долях радиуса света.")]
        [Range(0f, 2f)] public float haloSize = 0.7f;
        /// <summary>
        /// This value multiplies the light's current intensity in FireHalo. At zero the halo is
        /// hidden.
        /// </summary>
        [Range(0f, 4f)] public float haloIntensity = 0.42f;
        [Tooltip("Яркость маленького горячего ядра в центре.")]
        [Range(0f, 4f)] public float haloCore = 0.70f;
        /// <summary>
        /// Passed unchanged to the halo shader's _Rays.
        /// </summary>
        [Range(0f, 1f)] public float haloRays = 0.22f;

        [Header("Блум (расплывание ярких мест)")]
        [Range(0f, 3f)] public float bloom = 0.5f;
        [Tooltip("С какой яркости начинается блум (0..1).")]
        [Range(0f, 1f)] public float bloomThreshold = 0.7f;
        [Tooltip("Радиус блума, пикселей при 1080p.")]
        [Range(0.5f, 4f)] public float bloomRadius = 1.6f;

        /// <summary>Pushes the numbers to the shaders.</summary>
        public void Apply()
        {
            // These are globals, so every material that reads them changes at once.
            Shader.SetGlobalFloat(TintId, tint);
            Shader.SetGlobalFloat(BoostId, boost);
            Shader.SetGlobalFloat(GlowId, glow);
            Shader.SetGlobalFloat(BloomId, bloom);
            Shader.SetGlobalFloat(ThresholdId, bloomThreshold);
            Shader.SetGlobalFloat(RadiusId, bloomRadius);
        }

        /// <summary>
        /// Pushes edits made in the inspector right away.
        /// </summary>
        void OnValidate() => Apply();

        /// <summary>
        /// Applies the look after the first scene loads, even before any fire light exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Current.Apply();
    }
}
