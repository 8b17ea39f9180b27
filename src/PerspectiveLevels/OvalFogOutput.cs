/*
 * Routes the world camera into a screen-sized render texture shown by a RawImage with a copy of
 * the fog material, and feeds that material a smoothed flame charge each frame. OnEnable finds the
 * controller, snaps the displayed charge, copies the material and builds the texture. LateUpdate
 * eases the charge toward the controller's value and calls Refresh, which resizes the texture if
 * the screen changed and hands time and charge to the settings. OnDisable detaches and frees what
 * it created.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// Scene-owned presentation glue for the oval fog overlay.  The world
    /// camera renders into a private texture, and a RawImage applies the fog
    /// material on top, driven by the level's flame charge.
    ///
    /// Wire the world camera and RawImage in the scene and assign the fog material.
    /// </summary>
    [DefaultExecutionOrder(350)]
    public sealed class OvalFogOutput : MonoBehaviour
    {
        /// <summary>Smoothed flame charge shown by the fog, advanced with unscaled time.</summary>
        public float DisplayedCharge { get; private set; } = 1f;

        public Camera worldCamera;
        public RawImage output;
        public OvalFogSettings settings;
        public Material fogMaterial;
        [Tooltip("Тот же GameController, из которого HUD получает FlameFrac. На существующих уровнях находится автоматически внутри собственного уровня.")]
        public GameController controller;

        RenderTexture target;
        Material instance;
        float chargeVelocity;

        public bool IsActive => target != null && instance != null && output != null && output.enabled;
        /// <summary>
        /// Reads a full charge of 1 when there is no controller or game state.
        /// </summary>
        public float CurrentCharge => controller != null && controller.State != null ? controller.FlameFrac : 1f;

        /// <summary>Binds a preexisting level asset's flame source without requiring authored scene fields.</summary>
        public void ResolveController()
        {
            // Once found, the lookup is skipped; Unity's null check makes a destroyed controller
            // trigger a new search.
            if (controller) return;
            var cameraSettings = GetComponentInParent<LevelCameraSettings>();
            // Prefers a presentation anywhere under the level's camera settings, inactive ones
            // included; without camera settings it looks only among this object's parents.
            var presentation = cameraSettings
                ? cameraSettings.GetComponentInChildren<PerspectivePresentation>(true)
                : GetComponentInParent<PerspectivePresentation>();
            if (presentation) controller = presentation.controller;
        }

        void OnEnable()
        {
            ResolveController();
            // Starting at the current charge keeps enabling from fading in from a stale value.
            DisplayedCharge = CurrentCharge;
            chargeVelocity = 0f;
            // Missing wiring leaves instance null, so Refresh does nothing and IsActive stays
            // false.
            if (!fogMaterial || !worldCamera || !output) return;

            // A copy keeps the per-frame property writes off the shared material asset.
            instance = new Material(fogMaterial);
            output.enabled = true;
            output.material = instance;
            Resize();
            Refresh();
        }

        void Resize()
        {
            // The texture is rebuilt only when the screen size changes.
            if (target && target.width == Screen.width && target.height == Screen.height) return;
            if (target)
            {
                // The camera is detached before the old texture is released.
                worldCamera.targetTexture = null;
                target.Release();
                Destroy(target);
            }
            // Max(1) guards against a zero-sized screen; the texture also has a 24-bit depth
            // buffer.
            target = new RenderTexture(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height), 24, RenderTextureFormat.ARGB32)
            {
                name = "Ink world before fog",
                filterMode = FilterMode.Bilinear
            };
            target.Create();
            worldCamera.targetTexture = target;
            output.texture = target;
        }

        void LateUpdate()
        {
            ResolveController();
            float requested = CurrentCharge;
            // With no settings or a smooth time of zero or less, the raw charge is shown.
            float smoothTime = settings ? settings.chargeSmoothTime : 0f;
            if (smoothTime <= 0f)
            {
                DisplayedCharge = requested;
                chargeVelocity = 0f;
            }
            else
            {
                // Unscaled delta time keeps the fog moving while the time scale is zero.
                DisplayedCharge = Mathf.Clamp01(Mathf.SmoothDamp(
                    DisplayedCharge, requested, ref chargeVelocity, smoothTime,
                    float.PositiveInfinity, Time.unscaledDeltaTime));
                // Snaps to the target once close enough, which ends the otherwise endless
                // approach.
                if (Mathf.Abs(DisplayedCharge - requested) < 0.0005f &&
                    Mathf.Abs(chargeVelocity) < 0.005f)
                {
                    DisplayedCharge = requested;
                    chargeVelocity = 0f;
                }
            }
            Refresh();
        }

        /// <summary>Pushes the current time and displayed charge into the fog material.</summary>
        public void Refresh()
        {
            if (!instance) return;
            ResolveController();
            // Resize runs on every refresh, so a change in screen size is picked up.
            Resize();
            if (settings) settings.Apply(instance, Time.unscaledTime, DisplayedCharge);
        }

        void OnDisable()
        {
            // Detaches only if the camera still renders into this texture.
            if (worldCamera && worldCamera.targetTexture == target) worldCamera.targetTexture = null;
            if (output)
            {
                output.texture = null;
                output.material = null;
                output.enabled = false;
            }
            if (target)
            {
                target.Release();
                Destroy(target);
            }
            if (instance) Destroy(instance);
        }
    }
}
