using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>Extra fire effects on top of the flame sprite: a soft additive
    /// glow, that takes bloom into account, and a point light that spills onto
    /// the neighbouring sprites.
    ///
    /// Add it next to a flame sprite. Everything else can stay from the prefab.</summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class FlameFX : MonoBehaviour
    {
        static readonly int ChargeId = Shader.PropertyToID("_Charge");

        [Min(0f)] public float glowSize = 3.2f;
        public Color glowColor = new Color(1f, 0.58f, 0.22f, 1f);

        [Header("Свет на соседние спрайты")]
        public Color lightColor = new Color(1f, 0.62f, 0.26f, 1f);
        [Min(0f)] public float lightIntensity = 1.15f;
        [Min(0.1f)] public float lightRadius = 6.5f;

        [Tooltip("0..1 — заряд факела; меняет яркость пламени, ореола и света.")]
        [Range(0f, 1f)] public float charge = 1f;

        public Material flameMaterial;
        public Material glowMaterial;
        public Sprite glowSprite;

        SpriteRenderer flame;
        SpriteRenderer glow;
        FlameLight point;
        MaterialPropertyBlock block;

        void Awake()
        {
            flame = GetComponent<SpriteRenderer>();

            if (!flameMaterial)
                flameMaterial = Resources.Load<Material>("FX/FlameSprite");
            if (!glowMaterial)
                glowMaterial = Resources.Load<Material>("FX/FlameGlow");

            // Without a material set or found, the sprite keeps what the prefab gave it.
            if (flameMaterial) flame.sharedMaterial = flameMaterial;

            // The glow child draws with the additive material.
            var go = new GameObject("Flame glow (bloom)");
            go.transform.SetParent(transform, false);
            // The small forward z keeps the glow behind the flame in depth while sorting order
            // puts it on top.
            go.transform.localPosition = new Vector3(0f, 0.05f, 0.01f);
            go.transform.localScale = Vector3.one * glowSize;
            glow = go.AddComponent<SpriteRenderer>();
            glow.sprite = glowSprite ? glowSprite : UiKit.SoftDot;
            if (glowMaterial) glow.sharedMaterial = glowMaterial;
            glow.color = glowColor;

            // The light that touches neighbouring sprites. It is the same
            // component as any other fire light, so it shares the 8 shader slots.
            point = GetComponent<FlameLight>();
            if (!point) point = gameObject.AddComponent<FlameLight>();
            point.color = lightColor;
            point.intensity = lightIntensity;
            point.radius = lightRadius;
            // A zero offset is needed, since the default raises the light above the sprite.
            point.offset = Vector3.zero; // the flame transform is already at the hand

            block = new MaterialPropertyBlock();
        }

        void LateUpdate()
        {
            if (!flame) return;

            // Draw the glow right above the flame in the same layer.
            glow.sortingOrder = flame.sortingOrder + 1;
            glow.enabled = flame.enabled && flame.gameObject.activeInHierarchy;

            var c = Mathf.Clamp01(charge);
            // Even an empty torch keeps a quarter of its light while the flame shows.
            point.strength = flame.enabled ? Mathf.Lerp(0.25f, 1f, c) : 0f;
            point.radius = lightRadius * Mathf.Lerp(0.55f, 1f, c);

            glow.color = new Color(glowColor.r, glowColor.g, glowColor.b,
                Mathf.Lerp(0.35f, 1f, c));

            // The existing block is read first so other values set on the sprite survive.
            flame.GetPropertyBlock(block);
            block.SetFloat(ChargeId, c);
            flame.SetPropertyBlock(block);
        }

        void OnDisable()
        {
            // Zero strength drops the light to the bottom of the brightness ranking and makes its
            // Current zero.
            if (point) point.strength = 0f;
        }
    }
}
