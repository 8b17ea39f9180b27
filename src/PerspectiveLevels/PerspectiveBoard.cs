/*
 * Holds a level's node array and lets other code find the street joining two node transforms;
 * PathPreview uses this lookup to decide whether to follow a street's curve. Refit and Frame both
 * hand reframing to a LevelCameraSettings on this object or a parent, passing true or false
 * respectively to its Apply.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// The authored board of a level: its nodes, the streets between them and the saved camera framing.
    /// </summary>
    public sealed class PerspectiveBoard : MonoBehaviour
    {
        [Tooltip("Ночь (карта), по которой собрано это поле. Кнопки ниже обновляют поле по её карте.")]
        public LevelData level;
        public PerspectiveNode[] nodes;
        [HideInInspector] public Vector3 cameraPosition;
        [HideInInspector] public Vector3 cameraEuler = new Vector3(32f, 32f, 0f);
        [HideInInspector] public float cameraSize;
        [HideInInspector] public float cameraAspect = 1.7777778f;
        [HideInInspector] public float playfieldCoverage;
        [Tooltip("Reframe the fixed camera on launch using the positions saved in this prefab. No scenery is regenerated.")]
        [HideInInspector] public bool fitOnLoad = true;
        [HideInInspector] public float framePadding = 0.045f;
        public int houseCount;
        public int treeCount;
        public Transform previewCharacter;

        Dictionary<(Transform, Transform), PerspectiveStreet> links;

        public PerspectiveStreet FindStreet(Transform a, Transform b)
        {
            // Outside play mode the streets may be edited, so the lookup is rebuilt on every call.
            if (links == null || !Application.isPlaying)
            {
                links = new Dictionary<(Transform, Transform), PerspectiveStreet>();
                // Inactive children are included and streets missing an end are skipped. Each
                // street is stored under both orderings, so lookups ignore direction, and a later
                // street with the same ends overwrites an earlier one.
                foreach (var street in GetComponentsInChildren<PerspectiveStreet>(true))
                {
                    if (!street.from || !street.to) continue;
                    links[(street.from, street.to)] = street;
                    links[(street.to, street.from)] = street;
                }
            }
            // Returns null for any pair with no street between them.
            return links.TryGetValue((a, b), out var found) ? found : null;
        }

        public void Refit(Camera camera)
        {
            // Both methods do nothing when no LevelCameraSettings is found.
            var settings = GetComponentInParent<LevelCameraSettings>();
            if (settings) settings.Apply(true);
        }

        public void Frame(Camera camera)
        {
            var settings = GetComponentInParent<LevelCameraSettings>();
            if (settings) settings.Apply(false);
        }
    }
}
