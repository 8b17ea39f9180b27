// Stand-in for Unity (Camera, Display): written from the game's calls; draws nothing, projects for real.
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = .3f, farClipPlane = 1000f, orthographicSize = 5f, depth;
        public bool orthographic, usePhysicalProperties, useOcclusionCulling = true, allowHDR = true, allowMSAA = true;
        public Color backgroundColor = new Color(.19f, .3f, .47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1, targetDisplay;
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0, 0, 1, 1);
        float aspectSet = -1f;

        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None);
        /// <summary>
        /// Unity's Camera.main gives the first enabled camera tagged MainCamera; this one gives the
        /// first tagged camera that allCameras yields, without checking the camera's own enabled
        /// flag.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }
        public float aspect { get => aspectSet > 0f ? aspectSet : pixelRect.width / Mathf.Max(1f, pixelRect.height); set => aspectSet = value; }

        float HalfHeight(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = HalfHeight(l.z);
            return new Vector3(.5f + l.x / (2f * h * aspect), .5f + l.y / (2f * h), l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = HalfHeight(v.z);
            return transform.position + transform.rotation * new Vector3((v.x - .5f) * 2f * h * aspect, (v.y - .5f) * 2f * h, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p); var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            var r = pixelRect;
            return ViewportToWorldPoint(new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z));
        }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.currentResolution.width;
        public int systemHeight => Screen.currentResolution.height;
    }
}
