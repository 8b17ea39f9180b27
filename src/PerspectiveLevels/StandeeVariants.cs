/*
 * Sets the sibling PerspectiveStandee's artwork and shadow sprite to one of several variants. The
 * variant is either a fixed index or is hashed from world XZ rounded to 0.1. It reapplies only
 * when the position or fixedVariant differs from the last apply.
 */
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    // ВАРИАНТЫ НАРЯДНОЙ КАРТИНКИ.
    // Картинка выбирается по месту на карте: на одном и том же месте
    // всегда получается один и тот же вариант.
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PerspectiveStandee))]
    public sealed class StandeeVariants : MonoBehaviour
    {
        public Sprite[] variants = new Sprite[0];
        [Tooltip("−1 — выбирать по месту; 0, 1, … — всегда этот вариант.")]
        public int fixedVariant = -1;

        PerspectiveStandee standee;
        /// <summary>
        /// NaN never compares equal, so the first LateUpdate check always reapplies; −2 matches no
        /// fixedVariant value.
        /// </summary>
        Vector3 placed = new Vector3(float.NaN, 0, 0);
        int shown = -2;

        void OnEnable() { placed = new Vector3(float.NaN, 0, 0); Apply(); }

        void LateUpdate()
        {
            if (transform.position != placed || fixedVariant != shown) Apply();
        }

        public int Pick()
        {
            if (variants == null || variants.Length == 0) return -1;
            // A fixed index past the end falls back to the last variant.
            if (fixedVariant >= 0) return Mathf.Min(fixedVariant, variants.Length - 1);
            var p = transform.position;
            // Rounding to 0.1 means small moves keep the same variant.
            var h = Mathf.RoundToInt(p.x * 10) * 73856093 ^ Mathf.RoundToInt(p.z * 10) * 19349663;
            unchecked { h = (h ^ (h >> 13)) * 1540483477; h ^= h >> 15; }
            // The unsigned cast keeps the modulo non-negative.
            return (int)((uint)h % variants.Length);
        }

        void Apply()
        {
            placed = transform.position; shown = fixedVariant;
            if (!standee) standee = GetComponent<PerspectiveStandee>();
            var i = Pick();
            // Position and variant are already recorded, so a missing standee, artwork or sprite
            // is not retried until one of them changes.
            if (i < 0 || !standee || !standee.artwork || !variants[i]) return;
            if (standee.artwork.sprite != variants[i])
            {
                standee.artwork.sprite = variants[i];
                // Keeps the shadow matching the chosen picture.
                if (standee.castShadow) standee.castShadow.sprite = variants[i];
            }
        }
    }
}
