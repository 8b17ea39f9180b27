/*
 * Each frame in play and in edit mode, turns a flat sprite to face the camera, sets its sorting
 * order from depth along the view, applies height fog and lays a fixed-angle ground shadow. The
 * camera is the explicit viewCamera, else the level settings' world camera, else Camera.main; with
 * none, the sprite faces previewYaw and stays upright.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class PerspectiveStandee : MonoBehaviour
    {
        public SpriteRenderer artwork;
        [Tooltip("Tilt this standing painted object toward the camera. The level-wide setting can disable tilt.")]
        public bool followCameraPitch = true;
        [Tooltip("Yaw used in Prefab Mode when there is no gameplay camera. Without a camera the artwork stays upright.")]
        public float previewYaw = 32f;
        [Range(0f, 2f)] public float shadowLength = 0.7f;
        [Range(0f, 1f)] public float shadowOpacity = 0.42f;
        public float shadowAngle = 115f;
        public SpriteRenderer castShadow;
        public Camera viewCamera;
        [System.NonSerialized] public LevelCameraSettings levelSettings;

        void OnEnable() => Refresh();

        void LateUpdate() => Refresh();

        readonly List<Renderer> fogRenderers = new();

        public void Refresh()
        {
            if (artwork == null)
                return;
            // levelSettings is set at runtime by PerspectivePresentation; otherwise the settings
            // are looked up in parents on each refresh.
            var settings = levelSettings ? levelSettings : GetComponentInParent<LevelCameraSettings>();
            var camera = viewCamera
                ? viewCamera
                : settings && settings.worldCamera ? settings.worldCamera : Camera.main;
            // Orthographic cameras give one shared direction; perspective cameras aim from the
            // camera's position.
            Vector3 facing = camera
                ? camera.orthographic
                    ? camera.transform.forward
                    : artwork.transform.position - camera.transform.position
                : Quaternion.Euler(0f, previewYaw, 0f) * Vector3.forward;
            bool tilt = camera && followCameraPitch && (!settings || settings.tiltHousesToCamera);
            // Without tilt, the direction is flattened onto the ground plane so the figure stays
            // upright.
            Vector3 projected = tilt ? facing : Vector3.ProjectOnPlane(facing, Vector3.up);
            if (projected.sqrMagnitude > 0.0001f)
            {
                Vector3 upReference = Vector3.up;
                // LookRotation needs an up vector not parallel to the direction; when looking
                // straight up or down, camera up or world forward is used.
                if (tilt && Mathf.Abs(Vector3.Dot(projected.normalized, upReference)) > 0.9999f)
                    upReference = Mathf.Abs(Vector3.Dot(projected.normalized, camera.transform.up)) < 0.9999f
                        ? camera.transform.up
                        : Vector3.forward;
                artwork.transform.rotation = Quaternion.LookRotation(projected.normalized, upReference);
            }
            if (camera != null)
                // Kept above the shadows' -400, however far along the view a figure stands.
                artwork.sortingOrder = Mathf.Max(-399, 1000 - Mathf.RoundToInt(Vector3.Dot(transform.position, camera.transform.forward) * 100f));
            if (settings && settings.isActiveAndEnabled)
            {
                // With assigned settings, fog goes on every child renderer, inactive ones
                // included; otherwise only on the artwork and shadow.
                if (levelSettings)
                {
                    GetComponentsInChildren(true, fogRenderers);
                    foreach (Renderer renderer in fogRenderers)
                        settings.HeightFog.Apply(renderer);
                }
                else
                {
                    settings.HeightFog.Apply(artwork);
                    settings.HeightFog.Apply(castShadow);
                }
            }

            if (castShadow == null)
                return;
            // flat shadow laid on the ground at a fixed angle
            castShadow.sprite = artwork.sprite;
            castShadow.color = new Color(0.035f, 0.025f, 0.02f, shadowOpacity);
            castShadow.transform.localPosition = Vector3.up * 0.018f;
            castShadow.transform.rotation = Quaternion.Euler(0f, shadowAngle, 0f) * Quaternion.Euler(90f, 0f, 0f);
            castShadow.transform.localScale = new Vector3(0.78f, shadowLength, 1f);
            // Always below the standing figures' orders, which stay above -400, so shadows never
            // cover them.
            castShadow.sortingOrder = -400;
            // The shadow is hidden when its length or opacity is 0.
            castShadow.enabled = shadowLength > 0f && shadowOpacity > 0f;
        }
    }
}
