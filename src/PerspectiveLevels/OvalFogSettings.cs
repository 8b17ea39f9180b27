/*
 * Holds the tuning for a screen-space oval fog effect and writes it into a material on each Apply
 * call. A lamp charge from 0 (empty) to 1 (full) goes through ChargeResponse. Depletion scales
 * that by emptyChargeStrength, and TintResponse bends it logarithmically. Apply uses the depletion
 * to blend most full-charge values toward the nested EmptyCharge profile. It also packs up to
 * eight authored OvalSpot entries and up to four seeded procedural spots into fixed twelve-slot
 * shader arrays. Nothing is cached, so each call recomputes every property from the current
 * fields, time and charge.
 */
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// Settings for one screen-space oval fog region. The fog footprint and centre can be tuned
    /// independently from the light area and shader internals.
    /// </summary>
    [CreateAssetMenu(menuName = "Фонарщик/Новые уровни/Овальная дымка")]
    public sealed class OvalFogSettings : ScriptableObject
    {
        /// <summary>Separate visual profile blended in as the lamp empties.</summary>
        [System.Serializable]
        public sealed class EmptyCharge
        {
            /// <summary>
            /// Most fields here pair with a same-named top-level field, and Apply lerps from that
            /// field to this one by depletion, so at depletion 0 they have no visible effect.
            /// </summary>
            [Range(0f, 1f)] public float effectAmount = 1f;
            [Range(0f, 1f)] public float darknessCoverage = 0.82f;
            [Range(-180f, 180f)] public float lightAngle = 0f;
            public Vector2 lightCenterUV = new Vector2(0.5f, 0.51f);
            public Vector2 lightRadiiXY = new Vector2(0.36f, 0.38f);
            [Range(0.05f, 1f)] public float transitionWidth = 0.65f;
            /// <summary>
            /// This field has no full-charge counterpart: Apply sends minimumDensity times
            /// depletion, so the floor is zero with a full lamp and rises linearly as depletion
            /// grows.
            /// </summary>
            [Tooltip("Минимум серой дымки по всему полю, включая центр.")]
            [Range(0f, 1f)] public float minimumDensity = 0.94f;
            public Color darknessColor = new Color(0.16f, 0.16f, 0.17f, 1f);
            /// <summary>
            /// Blended from a fixed colour hard-coded in Apply rather than from a top-level field.
            /// </summary>
            public Color smokeHighlight = new Color(0.25f, 0.25f, 0.26f, 1f);
            [Range(0f, 1f)] public float edgeDarkness = 1f;
            [Range(0f, 2f)] public float fogDensity = 1.65f;
            [Range(-180f, 180f)] public float darkAngle = 0f;
            public Vector2 darkCenterUV = new Vector2(0.5f, 0.51f);
            public Vector2 darkRadiiXY = new Vector2(0.6f, 0.62f);
            [Range(0f, 1f)] public float blackEdgeAmount = 1f;
            [Range(0f, 1f)] public float blackSpotCoverage = 0.72f;
            [Range(0f, 1f)] public float blackSpotOpacity = 0.95f;
            [Range(0.03f, 0.5f)] public float blackSpotSize = 0.21f;
            [Range(1.2f, 4f)] public float blackSpotElongation = 2.2f;
            [Range(0.03f, 0.8f)] public float blackSpotSoftness = 0.48f;
            [Tooltip("Сдвиг и масштаб всех овалов при пустой лампе. Индивидуальные центры и радиусы задаются в Oval Spots.")]
            public Vector2 spotOffsetUV = default;
            public Vector2 spotScaleXY = Vector2.one;
        }

        [Header("Реакция на заряд лампы")]
        public bool respondToCharge = true;
        /// <summary>
        /// ChargeResponse samples this curve only strictly between empty and full charge; a null
        /// curve falls back to the linear 1 − charge.
        /// </summary>
        [Tooltip("X: потеря заряда (0 = полная лампа, 1 = пустая). Y: доля перехода к густому профилю, умножаемая на Empty Charge Strength.")]
        public AnimationCurve depletionCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// This caps depletion: at 0.6 a fully empty lamp moves only 60% of the way to the
        /// EmptyCharge profile. The world tint ignores it, because TintResponse uses the unscaled
        /// response.
        /// </summary>
        [Tooltip("Сила перехода к густой дымке при 0% заряда. 0.6 даёт прежний вид при 40%; 1 возвращает прежнее максимальное затемнение.")]
        [Range(0f, 1f)] public float emptyChargeStrength = 0.6f;
        [Tooltip("Время сглаживания реакции дымки на расход и восстановление огня. 0 — мгновенно; 0.45 даёт мягкий переход примерно за секунду.")]
        [Range(0f, 2f)] public float chargeSmoothTime = 0.45f;

        [Header("Цвет всего игрового кадра и пикселизация дымки")]
        [Tooltip("Множитель всего игрового кадра при 0% заряда, включая центр. UI рисуется отдельно.")]
        public Color emptyWorldTint = new Color(0.49803922f, 0.5882353f, 1f, 1f);
        [Tooltip("Логарифмический рост оттенка: больше цвета в начале и середине разряда, мягче последние проценты. 0 — линейный переход; 2 — рекомендуемая настройка.")]
        [Range(0f, 8f)] public float tintLogStrength = 2f;
        [Tooltip("Размер ячейки дымки в пикселях игрового кадра. 0 — без пикселизации. Рисунки игрового мира и UI остаются чёткими.")]
        [Range(0f, 24f)] public float fogPixelSize = 8f;

        /// <summary>
        /// If this reference is null, Apply replaces it with a default profile and stores it back
        /// into the field.
        /// </summary>
        public EmptyCharge emptyCharge = new EmptyCharge();

        [Header("100% — общая сила и занимаемая площадь")]
        [Range(0f, 1f)] public float effectAmount = 0.97f;
        [Range(0f, 1f)] public float darknessCoverage = 0.36f;

        [Range(-180f, 180f)] public float lightAngle = 0f;
        [Header("Светлая область (координаты экрана 0…1)")]
        public Vector2 lightCenterUV = new Vector2(0.5f, 0.51f);
        public Vector2 lightRadiiXY = new Vector2(0.69f, 0.7f);
        [Range(0.05f, 1f)] public float transitionWidth = 0.53f;
        /// <summary>
        /// centerExposure and protectCenter are multiplied by (1 − depletion), so they fade to zero
        /// as the lamp empties instead of blending to an empty-charge value.
        /// </summary>
        [Range(0f, 1f)] public float centerExposure = 0.24f;
        [Range(0f, 1f)] public float protectCenter = 1f;

        [Header("Тёмная дымка")]
        public Color darknessColor = new Color(0.019f, 0.022f, 0.032f, 1f);
        [Range(0f, 1f)] public float edgeDarkness = 1f;
        [Range(0f, 2f)] public float fogDensity = 1.08f;
        /// <summary>
        /// fogScale, fogSpeed, warpStrength and breathingAmplitude have no empty-charge counterpart
        /// and reach the shader unchanged at every charge.
        /// </summary>
        [Range(0.2f, 4f)] public float fogScale = 1f;
        [Range(0f, 3f)] public float fogSpeed = 1f;
        [Range(0f, 2f)] public float warpStrength = 1f;
        [Range(0f, 3f)] public float breathingAmplitude = 1f;

        [Range(-180f, 180f)] public float darkAngle = 0f;
        [Range(0f, 1f)] public float blackEdgeAmount;
        [Header("100% — тёмная область и внешний край")]
        public Vector2 darkCenterUV = new Vector2(0.5f, 0.51f);
        public Vector2 darkRadiiXY = new Vector2(0.6f, 0.62f);
        [Tooltip("Начало и конец перехода к чёрному, в долях радиуса тёмной области.")]
        public Vector2 blackEdgeTransition = new Vector2(0.6f, 1.12f);
        [Range(0.01f, 0.3f)] public float screenEdgeWidth = 0.1f;

        [Header("Чёрные овальные пятна (Seed не меняется во времени)")]
        [Range(0f, 1f)] public float blackSpotCoverage = 0.45f;
        [Range(0f, 1f)] public float blackSpotOpacity = 0.74f;
        [Range(0.03f, 0.5f)] public float blackSpotSize = 0.17f;
        [Range(1.2f, 4f)] public float blackSpotElongation = 2.2f;
        [Range(0.03f, 0.8f)] public float blackSpotSoftness = 0.38f;
        /// <summary>
        /// Apply creates a new System.Random from this seed on every call, so the procedural spot
        /// angles come out the same each frame and change only with the seed.
        /// </summary>
        public int seed = 29;

        /// <summary>
        /// An authored spot in screen UV. Centres outside 0…1 place it partly off-screen, as the
        /// four corner defaults do.
        /// </summary>
        [System.Serializable]
        public sealed class OvalSpot
        {
            public Vector2 center;
            /// <summary>
            /// Apply multiplies the radii by the empty-charge scale and floors each at 0.01. It
            /// floors softness at 0.03 and converts rotation to radians.
            /// </summary>
            public Vector2 radii = new Vector2(0.2f, 0.09f);
            [Range(-180f, 180f)] public float rotation;
            [Range(0f, 1f)] public float opacity = 0.7f;
            [Range(0.03f, 0.8f)] public float softness = 0.4f;
        }

        /// <summary>
        /// Apply sends only the first eight non-null entries and ignores any later ones.
        /// </summary>
        public OvalSpot[] ovalSpots =
        {
            new OvalSpot { center = new Vector2(-0.04f, -0.03f), radii = new Vector2(0.24f, 0.09f), rotation = -23f },
            new OvalSpot { center = new Vector2(1.04f, 1.03f), radii = new Vector2(0.24f, 0.11f), rotation = -18f },
            new OvalSpot { center = new Vector2(-0.03f, 1.04f), radii = new Vector2(0.2f, 0.08f), rotation = 27f },
            new OvalSpot { center = new Vector2(1.03f, -0.04f), radii = new Vector2(0.26f, 0.09f), rotation = 14f },
        };

        /// <summary>
        /// Maps charge to how far the fog has moved toward empty. The result is 0 for a full lamp
        /// or when respondToCharge is off, and 1 for an empty lamp, whatever the curve. In between,
        /// the curve is sampled at the lost charge, so the default linear curve turns charge 0.25
        /// into 0.75. The result is clamped to 0…1 even if the curve overshoots.
        /// </summary>
        public float ChargeResponse(float charge)
        {
            if (!respondToCharge) return 0f;
            charge = Mathf.Clamp01(charge);
            if (charge <= 0f) return 1f;
            if (charge >= 1f) return 0f;
            return Mathf.Clamp01(
                depletionCurve != null
                ? depletionCurve.Evaluate(1f - charge)
                : 1f - charge);
        }

        /// <summary>
        /// Example: charge 0.25 with the default curve and strength 0.6 gives 0.75 × 0.6 = 0.45,
        /// the lerp factor Apply then uses for every blended property.
        /// </summary>
        public float Depletion(float charge)
        {
            return ChargeResponse(charge) * Mathf.Clamp01(emptyChargeStrength);
        }

        // Logarithmic tint growth: most of the colour arrives early in the discharge,
        // the last percents change gently; both ends stay unchanged.
        public float TintResponse(float charge)
        {
            // The end values pass through unchanged. With strength 2, a response of 0.5 becomes ln
            // 2 / ln 3 ≈ 0.63. A strength near zero would make the ratio 0/0, so it falls back to
            // the linear response.
            float response = ChargeResponse(charge);
            if (response <= 0f || response >= 1f) return response;
            float strength = Mathf.Max(0f, tintLogStrength);
            return strength < 0.0001f
                ? response
                : Mathf.Log(1f + strength * response) / Mathf.Log(1f + strength);
        }

        /// <summary>
        /// A missing or destroyed material is ignored. The default charge of 1 gives depletion 0,
        /// so every value sent is the full-charge one.
        /// </summary>
        public void Apply(Material m, float time, float charge = 1f)
        {
            if (!m) return;
            float depletion = Depletion(charge);
            // A shared lerp for scalar pairs: the full-charge value at depletion 0, the
            // EmptyCharge value at 1.
            float Blend(float full, float low) => Mathf.Lerp(full, low, depletion);
            m.SetVector("_EmptyWorldTint", new Vector4(emptyWorldTint.r, emptyWorldTint.g, emptyWorldTint.b, 1f));
            m.SetFloat("_WorldTintAmount", TintResponse(charge));
            m.SetFloat("_FogPixelSize", Mathf.Max(0f, fogPixelSize));
            EmptyCharge empty = emptyCharge ?? (emptyCharge = new EmptyCharge());
            Vector2 effectiveLightCenter = Vector2.Lerp(lightCenterUV, empty.lightCenterUV, depletion);
            Vector2 effectiveLightRadii = Vector2.Lerp(lightRadiiXY, empty.lightRadiiXY, depletion);
            Vector2 effectiveDarkCenter = Vector2.Lerp(darkCenterUV, empty.darkCenterUV, depletion);
            Vector2 effectiveDarkRadii = Vector2.Lerp(darkRadiiXY, empty.darkRadiiXY, depletion);
            float effectiveCoverage = Blend(blackSpotCoverage, empty.blackSpotCoverage);
            float effectiveOpacity = Blend(blackSpotOpacity, empty.blackSpotOpacity);
            float effectiveSize = Blend(blackSpotSize, empty.blackSpotSize);
            float effectiveElongation = Blend(blackSpotElongation, empty.blackSpotElongation);
            float effectiveSoftness = Blend(blackSpotSoftness, empty.blackSpotSoftness);
            Vector2 effectiveSpotScale = Vector2.Lerp(Vector2.one, empty.spotScaleXY, depletion);
            Vector2 spotOffset = empty.spotOffsetUV * depletion;

            m.SetFloat("_EffectAmount", Blend(effectAmount, empty.effectAmount));
            m.SetFloat("_Coverage", Blend(darknessCoverage, empty.darknessCoverage));
            // Radii are floored at 0.05 so the shader never receives a collapsed ellipse. Angles
            // use LerpAngle, so going from 170° to −170° turns through 180° rather than the long
            // way round, and the result is converted to radians.
            m.SetVector("_Light", new Vector4(effectiveLightCenter.x, effectiveLightCenter.y, Mathf.Max(.05f, effectiveLightRadii.x), Mathf.Max(.05f, effectiveLightRadii.y)));
            m.SetFloat("_Angle", Mathf.LerpAngle(lightAngle, empty.lightAngle, depletion) * Mathf.Deg2Rad);
            m.SetFloat("_Transition", Mathf.Max(.05f, Blend(transitionWidth, empty.transitionWidth)));
            m.SetFloat("_Exposure", centerExposure * (1f - depletion));
            m.SetFloat("_Protect", protectCenter * (1f - depletion));
            m.SetFloat("_MinimumDensity", empty.minimumDensity * depletion);
            m.SetColor("_DarknessColor", Color.Lerp(darknessColor, empty.darknessColor, depletion));
            m.SetFloat("_EdgeDarkness", Blend(edgeDarkness, empty.edgeDarkness));
            // The full-charge highlight colour is fixed here rather than exposed as a field.
            m.SetColor("_SmokeHighlight", Color.Lerp(new Color(.115f, .104f, .145f, 1), empty.smokeHighlight, depletion));
            m.SetVector("_DarkRegion", new Vector4(effectiveDarkCenter.x, effectiveDarkCenter.y, Mathf.Max(.05f, effectiveDarkRadii.x), Mathf.Max(.05f, effectiveDarkRadii.y)));
            m.SetFloat("_DarkAngle", Mathf.LerpAngle(darkAngle, empty.darkAngle, depletion) * Mathf.Deg2Rad);
            m.SetFloat("_BlackEdge", Blend(blackEdgeAmount, empty.blackEdgeAmount));
            m.SetVector("_BlackEdgeTransition", new Vector4(blackEdgeTransition.x, Mathf.Max(blackEdgeTransition.x + .01f, blackEdgeTransition.y), Mathf.Max(.01f, screenEdgeWidth), 0));
            // Only the density is blended; scale, speed and warp are packed unchanged.
            m.SetVector("_Fog", new Vector4(Blend(fogDensity, empty.fogDensity), fogScale, fogSpeed, warpStrength));
            m.SetFloat("_Breathing", breathingAmplitude);
            m.SetFloat("_FogTime", time);

            // Both arrays always hold twelve slots, eight authored and four procedural, and are
            // sent whole; _OvalCount tells the shader how many entries are live.
            Vector4[] spots = new Vector4[12];
            Vector4[] styles = new Vector4[12];
            int count = 0;
            if (ovalSpots != null)
                foreach (var spot in ovalSpots)
                    if (spot != null && count < 8)
                    {
                        spots[count] = new Vector4(spot.center.x + spotOffset.x, spot.center.y + spotOffset.y,
                            Mathf.Max(.01f, spot.radii.x * effectiveSpotScale.x), Mathf.Max(.01f, spot.radii.y * effectiveSpotScale.y));
                        styles[count++] = new Vector4(spot.rotation * Mathf.Deg2Rad, spot.opacity, Mathf.Max(.03f, spot.softness), 0);
                    }
            var random = new System.Random(seed);
            // One procedural spot is placed per quarter turn, jittered by up to a tenth of a turn.
            // They sit on an ellipse of radii 0.59 × 0.58 around the screen centre, near the frame
            // edges. Because authored spots stop at eight, all four always fit.
            for (int i = 0; i < 4 && count < 12; i++)
            {
                float a = (i * .25f + (float)random.NextDouble() * .1f) * Mathf.PI * 2f;
                float x = .5f + Mathf.Cos(a) * .59f, y = .5f + Mathf.Sin(a) * .58f;
                // Width is size × elongation and height is size. At full charge, 0.17 × 2.2 gives
                // 0.374 by 0.17 before the empty-charge scale is applied.
                spots[count] = new Vector4(x + spotOffset.x, y + spotOffset.y,
                    Mathf.Max(.01f, effectiveSize * effectiveElongation * effectiveSpotScale.x),
                    Mathf.Max(.01f, effectiveSize * effectiveSpotScale.y));
                // Each procedural spot is rotated 0.8 rad past its placement angle and uses the
                // blended opacity and softness, while authored spots keep their own values.
                styles[count++] = new Vector4(a + .8f, effectiveOpacity, effectiveSoftness, 0);
            }
            m.SetVectorArray("_Ovals", spots);
            m.SetVectorArray("_OvalStyle", styles);
            m.SetInt("_OvalCount", count);
            // Coverage and opacity are also sent as single values alongside the per-spot style
            // array.
            m.SetFloat("_SpotCoverage", effectiveCoverage);
            m.SetFloat("_SpotOpacity", effectiveOpacity);
        }
    }
}
