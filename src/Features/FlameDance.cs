using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>One shared pulse for everything that wants to move with the
    /// fire, so the sprite, its light and the halo rise, waver and brighten
    /// together.</summary>
    public static class FlameDance
    {
        /// <summary>
        /// The same clock for all flames keeps them in step; phase is what sets them apart.
        /// </summary>
        public static float Clock => Time.time;

        /// <summary>How a sprite should be stretched right now.</summary>
        public static Vector2 Scale(float t) => new Vector2(
            1f + 0.055f * Mathf.Sin(t * 13f),
            1f + 0.090f * Mathf.Sin(t * 17f));

        /// <summary>Relative brightness around 1, with the dips real flame has:
        /// short flaring gusts on top of a slower gust.</summary>
        public static float Light(float t, float phase, float amount)
        {
            var flare = Mathf.Sin((t + phase) * 17f);
            var lap = Mathf.Sin((t + phase) * 13f);
            var gust = Mathf.Sin((t + phase) * 2.3f) * 0.6f +
                       Mathf.Sin((t + phase * 1.7f) * 3.7f) * 0.4f;
            // The weights sum to 1, so amount 0.12 keeps brightness within about 0.88 to 1.12.
            return 1f + amount * (0.5f * flare + 0.15f * lap + 0.35f * gust);
        }
    }
}
