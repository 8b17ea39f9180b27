/*
 * Places the world camera on a yaw orbit above the centre of the board's nodes. When
 * keepWholeRoute is set, it then pulls the camera straight back until an actor-sized box around
 * each live node falls inside the padded viewport. Before the camera work, each Apply pushes prop
 * settings, the playfield and height-fog values to the board's children. After it, the backdrop is
 * re-fitted and the standees are refreshed. A hash of the inputs and node positions skips the
 * camera work when nothing changed, but the props, playfield, fog and backdrop are still updated.
 * LevelHeightFog writes the fog values into each renderer's property block.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    [System.Serializable]
    public sealed class HeightFogSettings {
        public bool enabled=true;
        [Min(0)] public float centerHeight=.3f;
        [Min(0)] public float edgeHeight=.85f;
        [Range(0,2)] public float centerDensity=.1f;
        [Range(0,2)] public float edgeDensity=.18f;
        public Color color=new Color(.65f,.69f,.71f,1);
        [Range(0,.85f)] public float edgeStart=.3f;
        [Range(.05f,1)] public float softness=.18f;
        [Range(0,1)] public float driftSpeed=.12f;
    }

    /// <summary>
    /// The applied set holds renderers that already carry the current values. It is cleared
    /// whenever any value changes, so every renderer is written again once.
    /// </summary>
    public sealed class LevelHeightFog {
        static readonly int Shape=Shader.PropertyToID("_HeightFogShape"), Density=Shader.PropertyToID("_HeightFogDensity"),
            Style=Shader.PropertyToID("_HeightFogStyle"), ColorId=Shader.PropertyToID("_HeightFogColor"),
            RectId=Shader.PropertyToID("_HeightFogRect"), MatrixId=Shader.PropertyToID("_HeightFogWorldToLocal");
        MaterialPropertyBlock block=new MaterialPropertyBlock();
        List<Renderer> renderers=new List<Renderer>();
        HashSet<Renderer> applied=new HashSet<Renderer>();
        Vector4 shape,density,style,rectangle; Color color; Matrix4x4 matrix; bool initialized;
        public void Refresh(LevelCameraSettings rig) {
            if(!rig.board) return;
            // Repairs a null serialized settings field in place, so Refresh never reads null
            // settings.
            var settings=rig.heightFog??=new HeightFogSettings(); var rect=rig.Playfield.Bounds;
            // The clamps match the inspector ranges, so values set from code stay within the same
            // limits.
            var nextShape=new Vector4(Mathf.Max(0,settings.centerHeight),Mathf.Max(0,settings.edgeHeight),Mathf.Clamp(settings.edgeStart,0,.85f),Mathf.Clamp(settings.softness,.05f,1));
            // Disabled fog is sent as zero density; the other values are still written.
            var nextDensity=new Vector4(settings.enabled?Mathf.Clamp(settings.centerDensity,0,2):0,settings.enabled?Mathf.Clamp(settings.edgeDensity,0,2):0,0,0);
            var nextStyle=new Vector4(Mathf.Clamp01(settings.driftSpeed),.68f,0,0);
            var nextRect=new Vector4(rect.xMin,rect.yMin,rect.xMax,rect.yMax);
            // Moving or rotating the board changes this matrix, which forces every renderer to be
            // rewritten.
            var nextMatrix=rig.board.transform.worldToLocalMatrix;
            if(!initialized||shape!=nextShape||density!=nextDensity||style!=nextStyle||rectangle!=nextRect||matrix!=nextMatrix||color!=settings.color){
                shape=nextShape;density=nextDensity;style=nextStyle;rectangle=nextRect;matrix=nextMatrix;color=settings.color;applied.Clear();initialized=true;
            }
            // This overload refills the reused list and includes inactive children, so hidden
            // renderers are already set when they are shown.
            rig.board.GetComponentsInChildren(true,renderers);
            foreach(var renderer in renderers) Apply(renderer);
        }
        public void Apply(Renderer renderer) {
            // Nothing is written before the first Refresh. Add returns false for a renderer that
            // is already up to date, so those are skipped without touching their blocks.
            if(!initialized||!renderer||!applied.Add(renderer)) return;
            renderer.GetPropertyBlock(block);
            block.SetVector(Shape,shape);block.SetVector(Density,density);block.SetVector(Style,style);
            block.SetColor(ColorId,color);block.SetVector(RectId,rectangle);block.SetMatrix(MatrixId,matrix);
            renderer.SetPropertyBlock(block);
        }
        public void Dispose() {
            // Only the density is zeroed, which turns the fog off while leaving the other values
            // in the blocks; destroyed renderers are skipped.
            foreach(var renderer in applied) if(renderer){renderer.GetPropertyBlock(block);block.SetVector(Density,Vector4.zero);renderer.SetPropertyBlock(block);}
            applied.Clear();initialized=false;
        }
    }

    /// <summary>Places the perspective camera from its distance, angle, field of view and framing.</summary>
    [ExecuteAlways, DisallowMultipleComponent, DefaultExecutionOrder(800)]
    public sealed class LevelCameraSettings : MonoBehaviour {
        [HideInInspector] public Camera worldCamera;
        [HideInInspector] public PerspectiveBoard board;
        [Min(0)] public float playfieldWidth;
        [Min(0)] public float playfieldLength;
        [Range(2,45)] public float height=10;
        [Range(5,85)] public float distance=22;
        [Range(-180,180)] public float yaw=22;
        [Range(30,75)] public float fieldOfView=55;
        [Range(0,5)] public float aimHeight=.8f;
        [Range(0,8)] public float playfieldCornerRadius=2.4f;
        public LevelPropSettings props=new LevelPropSettings();
        List<LevelProp> levelProps=new List<LevelProp>();
        public HeightFogSettings heightFog=new HeightFogSettings();
        LevelHeightFog heightFogRenderer;
        public LevelHeightFog HeightFog=>heightFogRenderer??=new LevelHeightFog();
        public bool keepWholeRoute=true;
        [Tooltip("Tilt all standing artwork toward the camera when its height or distance changes.")]
        public bool tiltHousesToCamera=true;
        [Range(.02f,.18f)] public float sidePadding=.055f,bottomPadding=.055f;
        [Range(.08f,.3f)] public float topPadding=.19f;
        [HideInInspector] public float actorHeight=2.35f,actorRadius=.65f;
        public float EffectiveHeight{get;private set;} public float EffectiveDistance{get;private set;}
        public float AutomaticRetreat{get;private set;} public Vector3 GroundCenter{get;private set;}
        /// <summary>
        /// dirty starts true, so the first Apply always runs the full placement.
        /// </summary>
        readonly List<Vector3> routeEnvelope=new List<Vector3>(); bool dirty=true; int lastHash;
        readonly LevelBackdrop backdrop=new LevelBackdrop();
        public LevelPlayfield Playfield=>playfield??=new LevelPlayfield(this);
        LevelPlayfield playfield;
        void OnEnable(){dirty=true;Apply(false);}
        void OnDisable(){heightFogRenderer?.Dispose();playfield?.Dispose();backdrop.Dispose();}
        /// <summary>
        /// Inspector edits only mark the rig dirty; the next LateUpdate does the full placement.
        /// </summary>
        void OnValidate(){dirty=true;} void LateUpdate(){Apply();}
        public void Apply(bool force=false) {
            // The rig needs a camera, a board and at least one node entry.
            if(!worldCamera||!board||board.nodes==null||board.nodes.Length==0) return;
            props??=new LevelPropSettings();
            board.GetComponentsInChildren(true,levelProps);
            foreach(var prop in levelProps) prop.Apply(props);
            Playfield.Apply();
            HeightFog.Refresh(this);
            float aspect=Mathf.Max(.1f,worldCamera.aspect);
            // Every value that affects placement is folded in here, including aspect, so a resized
            // game view forces a re-fit.
            int hash=17;
            foreach(var value in new[]{height,distance,yaw,fieldOfView,aimHeight,sidePadding,bottomPadding,topPadding,actorHeight,actorRadius,aspect})
                hash=hash*31+value.GetHashCode();
            hash=hash*31+keepWholeRoute.GetHashCode();hash=hash*31+tiltHousesToCamera.GetHashCode();
            foreach(var node in board.nodes) if(node) hash=hash*31+node.transform.position.GetHashCode();
            // On the fast path the camera is left as it is, but the backdrop is still re-fitted
            // and re-fogged.
            if(!dirty&&!force&&hash==lastHash){backdrop.Apply(worldCamera,HeightFog);return;}
            lastHash=hash;dirty=false;
            // The bounds start at the first live node, since destroyed nodes are skipped.
            var bounds=new Bounds(System.Array.Find(board.nodes,node=>node).transform.position,Vector3.zero);
            foreach(var node in board.nodes) if(node) bounds.Encapsulate(node.transform.position);
            GroundCenter=bounds.center;
            var lookDirection=Quaternion.Euler(0,yaw,0)*Vector3.forward;
            // With yaw 0, distance 22 and height 10, the camera starts at GroundCenter plus (0,
            // 10, -22), looking toward +z.
            var position=GroundCenter-lookDirection*Mathf.Max(1,distance)+Vector3.up*Mathf.Max(1,height);
            // The aim point is kept at least .2 below the camera height, so the view always tilts
            // downward. With height 10, aimHeight is capped at 9.8.
            var rotation=Quaternion.LookRotation(GroundCenter+Vector3.up*Mathf.Clamp(aimHeight,0,Mathf.Max(1,height)-.2f)-position,Vector3.up);
            worldCamera.orthographic=false;worldCamera.usePhysicalProperties=false;
            worldCamera.fieldOfView=Mathf.Clamp(fieldOfView,20,90);worldCamera.nearClipPlane=.1f;
            worldCamera.transform.SetPositionAndRotation(position,rotation);
            CollectRouteEnvelope();
            AutomaticRetreat=0;
            if(keepWholeRoute){
                // These are half-extents of the view at unit depth; a 55 degree field of view
                // gives about .52 vertically.
                float halfVertical=Mathf.Tan(worldCamera.fieldOfView*.5f*Mathf.Deg2Rad),halfHorizontal=halfVertical*aspect;
                // Fractions of the half-extent left after padding. Side padding .055 leaves .89.
                float drawableWidth=1-2*sidePadding,drawableTop=1-2*topPadding,drawableBottom=1-2*bottomPadding;
                var inverseRotation=Quaternion.Inverse(rotation);
                foreach(var corner in routeEnvelope){
                    var local=inverseRotation*(corner-position);
                    // Moving back by r turns depth z into z+r. A corner fits when |x| is at most
                    // (z+r) times the padded half-width, so r must be at least |x|/(that) minus z.
                    // For example, x 5, padded half-width .5 and z 6 need r 4.
                    float sideDepth=Mathf.Abs(local.x)/(halfHorizontal*drawableWidth)-local.z;
                    // Points above the view centre use the top padding, and points below use the
                    // bottom padding.
                    float verticalDepth=Mathf.Abs(local.y)/(halfVertical*(local.y>=0?drawableTop:drawableBottom))-local.z;
                    // The .25 term keeps each corner at least .25 in front of the camera. Because
                    // the retreat starts at 0, it is never negative.
                    AutomaticRetreat=Mathf.Max(AutomaticRetreat,Mathf.Max(sideDepth,Mathf.Max(verticalDepth,.25f-local.z)));
                }
                // A small margin so corners do not sit exactly on the padding edge.
                if(AutomaticRetreat>0)AutomaticRetreat+=.05f;
            }
            // The camera moves back along its own view axis, so the rotation and aim point stay
            // the same.
            worldCamera.transform.position=position-rotation*Vector3.forward*AutomaticRetreat;
            EffectiveHeight=worldCamera.transform.position.y-GroundCenter.y;
            EffectiveDistance=Vector3.ProjectOnPlane(worldCamera.transform.position-GroundCenter,Vector3.up).magnitude;
            // The far plane is at least 200 and reaches past the board's diagonal beyond the
            // centre. It also sets where the backdrop sits.
            worldCamera.farClipPlane=Mathf.Max(200,Vector3.Distance(worldCamera.transform.position,GroundCenter)+bounds.size.magnitude+100);
            backdrop.Apply(worldCamera,HeightFog);
            // Standees refresh after the camera has moved, so they read its final pose.
            foreach(var standee in board.GetComponentsInChildren<PerspectiveStandee>(true)) standee.Refresh();
        }
        void CollectRouteEnvelope() {
            routeEnvelope.Clear();
            foreach(var node in board.nodes){ if(!node)continue;
                // Bits of the corner index pick the box corner. Bit 0 sets x to ±radius, bit 1
                // sets y to -.03 or actorHeight, and bit 2 sets z to ±radius. Corner 5 is (+r,
                // -.03, +r).
                for(int corner=0;corner<8;corner++) routeEnvelope.Add(node.transform.position+new Vector3((corner&1)==0?-actorRadius:actorRadius,(corner&2)==0?-.03f:actorHeight,(corner&4)==0?-actorRadius:actorRadius));
            }
        }
        public bool RouteFits(float tolerance=.002f) {
            // Forces a full placement so that the envelope and camera pose are current; this moves
            // the camera as a side effect.
            Apply(true);
            foreach(var corner in routeEnvelope){
                var view=worldCamera.WorldToViewportPoint(corner);
                // A corner fails if it lies at or behind the near-plane distance, or outside the
                // padded viewport by more than the tolerance.
                if(view.z<=worldCamera.nearClipPlane||view.x<sidePadding-tolerance||view.x>1-sidePadding+tolerance||view.y<bottomPadding-tolerance||view.y>1-topPadding+tolerance) return false;
            }
            return true;
        }
    }
}
