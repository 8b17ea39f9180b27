/*
 * Before the first scene loads, creates a persistent object with a disabled camera that draws no
 * layers and clears to black. Every half second of unscaled time it enables that camera only while
 * no other camera renders straight to display 0. Its depth of -100 keeps it drawing before
 * ordinary cameras.
 */
using UnityEngine;

namespace Solnorel.Features
{
    // Renders black to the display while no other camera does, hiding the
    // "no cameras rendering" notice.
    public sealed class DisplayCameraGuard : MonoBehaviour
    {
        Camera own;
        float nextCheck;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            var host = new GameObject("Display camera (empty, hides the editor notice)");
            DontDestroyOnLoad(host);
            var guard = host.AddComponent<DisplayCameraGuard>();
            guard.own = host.AddComponent<Camera>();
            guard.own.cullingMask = 0;
            guard.own.clearFlags = CameraClearFlags.SolidColor;
            guard.own.backgroundColor = Color.black;
            guard.own.depth = -100;
            guard.own.useOcclusionCulling = false;
            guard.own.allowHDR = false;
            guard.own.allowMSAA = false;
            // Starts disabled; nextCheck is 0, so the first Update decides at once whether the
            // camera is needed.
            guard.own.enabled = false;
        }

        void Update()
        {
            // Checked twice a second.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .5F;
            bool hasDisplayCamera = false;
            foreach (var camera in Camera.allCameras)
            {
                // Cameras that render into a texture or target another display do not count, so
                // the black camera stays on even when such cameras exist.
                if (camera != own && camera.targetTexture == null && camera.targetDisplay == 0)
                {
                    hasDisplayCamera = true;
                    break;
                }
            }
            own.enabled = !hasDisplayCamera;
        }
    }
}
