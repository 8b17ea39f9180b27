/*
 * Keeps a hidden, unsaved quad as a child of the camera and draws the Resources material
 * "LevelBackdrop" on it behind everything else. Apply builds the quad once, then on each later
 * call that passes its checks it re-fits the quad to the camera's view and hands the renderer to
 * the height fog. Dispose destroys the quad and its mesh, so the next Apply builds them again.
 */
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    public sealed class LevelBackdrop {
        static readonly int TextureTransform=Shader.PropertyToID("_MainTex_ST");
        GameObject surface; Mesh mesh; MeshRenderer renderer; Material material; MaterialPropertyBlock block;
        public void Apply(Camera camera, LevelHeightFog fog) {
            if(!camera)return;
            if(!material)material=Resources.Load<Material>("LevelBackdrop");
            // Without a texture there is no image ratio to crop by, so nothing is built.
            if(!material||!material.mainTexture)return;
            if(!surface){
                surface=new GameObject("Level background (generated)"){hideFlags=HideFlags.HideAndDontSave};
                mesh=new Mesh{name="Level background quad",hideFlags=HideFlags.HideAndDontSave};
                mesh.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0),new Vector3(.5f,-.5f,0)};
                mesh.uv=new[]{Vector2.zero,Vector2.up,Vector2.one,Vector2.right};
                mesh.triangles=new[]{0,1,2,0,2,3};mesh.RecalculateBounds();
                surface.AddComponent<MeshFilter>().sharedMesh=mesh;
                renderer=surface.AddComponent<MeshRenderer>();
                renderer.sharedMaterial=material;renderer.sortingOrder=short.MinValue;
                renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
                block=new MaterialPropertyBlock();
            }
            var transform=surface.transform;
            if(transform.parent!=camera.transform) transform.SetParent(camera.transform,false);
            // The quad takes the lowest layer the camera renders; with an empty culling mask it
            // keeps its current layer.
            for(int layer=0;layer<32;layer++) if((camera.cullingMask&(1<<layer))!=0){surface.layer=layer;break;}
            float aspect=Mathf.Max(.01f,camera.aspect);
            // With near .1 and far 200 the quad sits at 180.01, inside the far plane so it is not
            // clipped.
            float depth=Mathf.Lerp(camera.nearClipPlane,camera.farClipPlane,.9f);
            float height=camera.orthographic?camera.orthographicSize*2:2f*depth*Mathf.Tan(camera.fieldOfView*.5f*Mathf.Deg2Rad);
            transform.localPosition=new Vector3(0,0,depth);transform.localRotation=Quaternion.identity;
            transform.localScale=new Vector3(height*aspect,height,1);
            float imageRatio=(float)material.mainTexture.width/material.mainTexture.height;
            // Crops the texture to cover the view without stretching. A 16:9 camera over a square
            // image gives wider 1, taller .5625 and a vertical offset of .21875, which shows the
            // middle rows.
            float wider=Mathf.Min(1,aspect/imageRatio),taller=Mathf.Min(1,imageRatio/aspect);
            renderer.GetPropertyBlock(block);
            block.SetVector(TextureTransform,new Vector4(wider,taller,(1-wider)*.5f,(1-taller)*.5f));
            renderer.SetPropertyBlock(block);
            fog.Apply(renderer);
        }
        public void Dispose() {
            if(surface)surface.SetActive(false);
            if(Application.isPlaying){Object.Destroy(surface);Object.Destroy(mesh);}
            else{Object.DestroyImmediate(surface);Object.DestroyImmediate(mesh);}
            surface=null;mesh=null;renderer=null;
        }
    }
}
