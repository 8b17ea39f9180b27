/*
 * Holds per-category decor scale settings and applies them to single props. LevelPropSettings
 * gives a base scale for each kind plus a bound on variation. LevelProp.Apply combines these with
 * the prop's own variation value in -1..1. It then either rescales uniformly to reach a target
 * vegetation height or multiplies the existing scale. It records the multiplier it applied so the
 * next call replaces it instead of stacking. Classify decides a prop's kind from its standee's
 * sprite name.
 */
using System;
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// Author-defined persistent decor scales.  Different categories may differ;
    /// each prop shares its category value and receives a bounded variation
    /// around it.
    /// </summary>
    [Serializable]
    public sealed class LevelPropSettings
    {
        [Range(0.25f, 2.5f)] public float houseScale = 1f;
        [Range(0.25f, 2.5f)] public float treeScale = 1f;
        [Range(0.25f, 2.5f)] public float bushScale = 1f;
        [Range(0f, .15f)] public float sizeVariation = .12f;
        [Range(.25f, 3f)] public float density = 1f;
        public int seed = 407;

        public float Scale(LevelProp.Kind kind)
        {
            // Bush is also the result for any kind other than Tree or House.
            return kind == LevelProp.Kind.Tree ? treeScale : kind == LevelProp.Kind.House ? houseScale : bushScale;
        }
    }

    /// <summary>Decor prop metadata.</summary>
    [DisallowMultipleComponent]
    public sealed class LevelProp : MonoBehaviour
    {
        public enum Kind { House, Tree, Bush }
        [Serializable] public struct Silhouette { public Sprite sprite; public float height; }

        public Kind kind;
        [Range(-1f, 1f)] public float variation;
        /// <summary>True for replacement decor inserted outside the author's tree.</summary>
        [HideInInspector] public bool addedByFill;
        /// <summary>Target visible height: the replaced tree top or bush canopy top.</summary>
        [HideInInspector] public float vegetationHeight;
        /// <summary>Measured opaque height for each assignable sprite.</summary>
        [HideInInspector] public Silhouette[] silhouettes;
        /// <summary>Scale last applied by this presenter; preserves ordinary editor/animator scale.</summary>
        [SerializeField, HideInInspector] float appliedMultiplier = 1f;
        PerspectiveStandee card;

        public float AppliedMultiplier => appliedMultiplier;

        /// <summary>
        /// A measured positive silhouette height for the exact sprite wins; otherwise the sprite's
        /// full bounds height is used, or 0 with no sprite.
        /// </summary>
        float SpriteHeight(Sprite sprite)
        {
            if (silhouettes != null)
                foreach (var item in silhouettes)
                    if (item.sprite == sprite && item.height > 0f) return item.height;
            return sprite ? sprite.bounds.size.y : 0f;
        }

        public float VisibleHeight
        {
            get
            {
                if (!card) card = GetComponent<PerspectiveStandee>();
                if (!card || !card.artwork) return 0f;
                // World-space length of the sprite's height after all artwork and parent
                // transforms.
                return card.artwork.transform.TransformVector(Vector3.up * SpriteHeight(card.artwork.sprite)).magnitude;
            }
        }

        /// <summary>Composes this child's own scale with the authored kind/seed variation.</summary>
        public void Apply(LevelPropSettings settings)
        {
            // The variation factor is 1 ± d/(2+d). With d = 0.12 and variation ±1 it is 1.0566 or
            // 0.9434, so the tallest and shortest props differ by exactly a factor of 1 + d, here
            // 12%.
            float deviation = Mathf.Clamp(settings.sizeVariation, 0f, .15f);
            float variedScale = Mathf.Clamp(settings.Scale(kind), .25f, 2.5f) *
                (1f + deviation / (2f + deviation) * Mathf.Clamp(variation, -1f, 1f));
            Vector3 target = transform.localScale;
            if (kind != Kind.House && vegetationHeight > 0f)
            {
                if (!card) card = GetComponent<PerspectiveStandee>();
                if (card && card.artwork && card.artwork.sprite)
                {
                    // Artwork relative to this prop; the prop's own scale cancels out in this
                    // product.
                    var toLocal = transform.worldToLocalMatrix * card.artwork.transform.localToWorldMatrix;
                    // Rebuilds the world transform with unit local scale, which gives the world
                    // height per unit of uniform scale; dividing the target height by it yields
                    // the scale needed.
                    Vector3 unit = ((transform.parent ? transform.parent.localToWorldMatrix : Matrix4x4.identity)
                        * Matrix4x4.TRS(transform.localPosition, transform.localRotation, Vector3.one)
                        * toLocal)
                        .MultiplyVector(Vector3.up * SpriteHeight(card.artwork.sprite));
                    float height = unit.magnitude;
                    // This replaces any authored non-uniform scale with a uniform one.
                    if (height > 1e-4f) target = Vector3.one * (vegetationHeight * variedScale / height);
                }
            }
            else target *= variedScale / Mathf.Max(.001f, appliedMultiplier);
            // Skips the write when nothing changed, leaving the transform and the serialized field
            // untouched.
            if ((target - transform.localScale).sqrMagnitude < 1e-10f
                && Mathf.Approximately(variedScale, appliedMultiplier)) return;
            transform.localScale = target;
            appliedMultiplier = variedScale;
        }

        /// <summary>Classifies a standee by its artwork sprite name.</summary>
        public static bool Classify(PerspectiveStandee card, out Kind kind)
        {
            // A null card, artwork or sprite gives an empty name, which matches nothing.
            string name = card && card.artwork && card.artwork.sprite ? card.artwork.sprite.name.ToLowerInvariant() : "";
            // When a name holds several words, house is checked before bush, and bush before tree.
            if (name.Contains("house")) { kind = Kind.House; return true; }
            if (name.Contains("bush")) { kind = Kind.Bush; return true; }
            // Without a match the kind is still set to Tree, but false is returned.
            kind = Kind.Tree;
            return name.Contains("tree");
        }
    }
}
