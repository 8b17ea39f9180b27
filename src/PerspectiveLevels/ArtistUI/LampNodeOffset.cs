/*
 * On enable, every frame and on every inspector edit, moves each listed visual from its stored
 * local position along the camera's horizontal forward direction by a set ground distance, then
 * refreshes any standee on it. Positions are rebuilt from originalLocalPosition each time, so
 * repeated calls don't accumulate.
 */
using UnityEngine;

namespace Solnorel.PerspectiveLevels.ArtistUI
{
    /// Keeps every node-mounted lamp / vent visual on the ground just behind
    /// its route cell when the camera asks for a higher perspective.
    [ExecuteAlways, DefaultExecutionOrder(950)]
    public sealed class LampNodeOffset : MonoBehaviour
    {
        [System.Serializable]
        public class Anchor
        {
            public Transform visual;
            public Vector3 originalLocalPosition;
        }

        public Camera viewCamera;
        [Range(0f, 1.2f), Tooltip("Ground distance behind the route circle, away from the camera.")]
        public float distance = 0.55f;
        public Anchor[] anchors;

        void OnEnable() { Apply(); }
        void LateUpdate() { Apply(); }
        void OnValidate() { Apply(); }

        public void Apply()
        {
            if (!viewCamera || anchors == null) return;
            // Flattening forward onto the ground plane keeps the shift horizontal. A camera
            // looking straight down yields a zero vector after normalizing, and so no shift.
            Vector3 away = Vector3.ProjectOnPlane(viewCamera.transform.forward, Vector3.up).normalized;
            Vector3 displacement = away * distance;
            foreach (Anchor anchor in anchors)
            {
                if (!anchor.visual) continue;
                // The world displacement is converted into the parent's local space, so parent
                // rotation or scale doesn't change its length on the ground.
                Vector3 localDisplacement = anchor.visual.parent
                    ? anchor.visual.parent.InverseTransformVector(displacement)
                    : displacement;
                anchor.visual.localPosition = anchor.originalLocalPosition + localDisplacement;
                PerspectiveStandee standee = anchor.visual.GetComponent<PerspectiveStandee>();
                if (standee) standee.Refresh();
            }
        }
    }
}
