/*
 * Draws a soft halo around one FlameLight, which creates it when it is enabled and kills it when
 * it is disabled. Every halo shares one static quad and one material loaded from Resources. Each
 * halo's own numbers go in a MaterialPropertyBlock, so the shared material asset is never edited.
 * Each LateUpdate moves the halo to the light and copies the light's colour, its flickering
 * intensity and its radius, scaled by the FireLook dials. The halo destroys itself once its light
 * is gone.
 */
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>A soft bloomy halo around the torch. It simulates the glow
    /// spreading in the air around the fire.</summary>
    [ExecuteAlways]
    public sealed class FireHalo : MonoBehaviour
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int SizeId = Shader.PropertyToID("_Size");
        static readonly int CoreId = Shader.PropertyToID("_Core");
        static readonly int RaysId = Shader.PropertyToID("_Rays");

        public FlameLight source;

        static Mesh quad;
        static Material material;

        MeshRenderer meshRenderer;
        MaterialPropertyBlock block;

        public static FireHalo Create(FlameLight light)
        {
            // HideAndDontSave keeps the helper object out of the hierarchy and out of saved
            // scenes, so edit-mode halos do not end up in the scene file.
            var go = new GameObject("Fire halo") { hideFlags = HideFlags.HideAndDontSave };
            var halo = go.AddComponent<FireHalo>();
            halo.source = light;

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Quad();
            halo.meshRenderer = go.AddComponent<MeshRenderer>();

            // The material loads once and is reused by every later halo.
            if (!material) material = Resources.Load<Material>("FX/FireHalo");
            halo.meshRenderer.sharedMaterial = material;
            halo.meshRenderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            halo.meshRenderer.receiveShadows = false;
            // The high sorting order puts the halo above sprites with lower orders.
            halo.meshRenderer.sortingOrder = 3000;

            halo.Follow();
            return halo;
        }

        static Mesh Quad()
        {
            // Every halo shares this one mesh.
            if (quad) return quad;
            quad = new Mesh
            {
                name = "Fire halo quad",
                hideFlags = HideFlags.HideAndDontSave,
            };
            quad.vertices = new[]
            {
                new Vector3(0, 0, 0), new Vector3(0, 0, 0),
                new Vector3(0, 0, 0), new Vector3(0, 0, 0),
            };
            quad.uv = new[]
            {
                new Vector2(0, 0), new Vector2(0, 1),
                new Vector2(1, 1), new Vector2(1, 0),
            };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // The geometry is generated in the shader, so the bounds must
            // cover the biggest the halo can ever get.
            quad.bounds = new Bounds(Vector3.zero, Vector3.one * 40f);
            return quad;
        }

        void LateUpdate() => Follow();

        void Follow()
        {
            if (!source) { Kill(); return; }
            // Falls back to the component on this object when the field is empty.
            if (!meshRenderer) meshRenderer = GetComponent<MeshRenderer>();

            var look = FireLook.Current;
            var charge = source.isActiveAndEnabled ? source.Current : 0f;
            // The halo is hidden when the light is nearly out or when either FireLook dial is
            // zero.
            var visible = charge > 0.01f && look.haloIntensity > 0f &&
                          look.haloSize > 0f;

            meshRenderer.enabled = visible;
            // The layer is copied before the early return, so a hidden halo still follows its
            // light's layer.
            gameObject.layer = source.gameObject.layer;
            if (!visible) return;

            transform.position = source.transform.position + source.offset;

            if (block == null) block = new MaterialPropertyBlock();
            block.SetColor(ColorId, source.color);
            // For example, a light whose current intensity is 1.1, with haloIntensity 0.42, gives
            // 1.1 × 0.42 = 0.462.
            block.SetFloat(IntensityId, charge * look.haloIntensity);
            // For example, radius 5.5 × haloSize 0.7 = 3.85.
            block.SetFloat(SizeId, source.radius * look.haloSize);
            block.SetFloat(CoreId, look.haloCore);
            block.SetFloat(RaysId, look.haloRays);
            meshRenderer.SetPropertyBlock(block);
        }

        public void Kill()
        {
            // With ExecuteAlways this can run in edit mode, where Destroy is not allowed, so
            // DestroyImmediate is used there.
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }
    }
}
