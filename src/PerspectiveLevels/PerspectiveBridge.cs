/*
 * Builds and animates a drawbridge from the streets that meet this node on a board. Build finds
 * the bridge axis, hides the matching streets and the deck and junction sprites, and makes leaf
 * planks, piers, shadows, rails and towers under one generated container. LateUpdate compares a
 * layout fingerprint and rebuilds whenever the node, the far street ends or the settings change.
 * Clear undoes every hide and removes the generated children before each build. SetRaised moves a
 * lift value between 0 and 1, either at once or through a coroutine, and Pose turns it into leaf
 * tilt and shadow foreshortening. CameraShake, kicked during a raise, jitters the camera and then
 * puts it back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// Drawbridge in the perspective world. The streets that join this bridge along its axis are
    /// hidden and replaced by plank leaves hinged near the far bank, with an optional fixed pier,
    /// side rails, towers and a shadow on the water.
    ///
    /// The bridge rises by tipping its leaves up by raiseAngle degrees, not by tipping the whole board.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class PerspectiveBridge : MonoBehaviour
    {
        [Min(0.1f)] public float deckWidth = 1.25f;                       // plank span across the river
        [Tooltip("Высота бортов настила.")]
        [Range(0f, 0.6f)] public float railHeight = 0.24f;
        [Tooltip("Башенка у начала створки (префаб со стоящим спрайтом). Пусто — без башенок.")]
        public GameObject towerPrefab;
        [Range(0.2f, 2f)] public float towerScale = 0.75f;
        [Tooltip("Доля улицы у берега, которая остаётся неподвижным причалом.")]
        [Range(0f, 0.6f)] public float pierShare = 0.3f;                  // stays still at the bank
        [Tooltip("Насколько улица должна совпадать с осью моста, чтобы стать настилом (1 — строго по оси).")]
        [Range(0f, 1f)] public float alongAxis = 0.8f;
        [Tooltip("Сдвиг тени настила на воде.")]
        public Vector3 shadowOffset = new Vector3(0.18f, 0f, -0.22f);
        [Range(0f, 1f)] public float shadowOpacity = 0.38f;

        [Header("Подъём")]
        [Range(10f, 89f)] public float raiseAngle = 64f;
        [Min(0.1f)] public float raiseSeconds = 1.15f;
        [Min(0.05f)] public float lowerSeconds = 0.4f;
        [Tooltip("Пауза перед подъёмом, чтобы фонарщик успел сойти со створки.")]
        [Min(0)] public float raiseDelay = 0.3f;
        [Tooltip("Сила тряски камеры (в единицах мира).")]
        [Min(0)] public float shake = 0.2f;

        /// <summary>
        /// hinges, rest and shadows get one entry per deck street in the same loop pass, so index i
        /// links a leaf's hinge, its flat rotation and its shadow for Pose.
        /// </summary>
        readonly List<Transform> hinges = new List<Transform>();
        readonly List<Quaternion> rest = new List<Quaternion>();          // full-flat pose of each leaf
        readonly List<Transform> shadows = new List<Transform>();
        /// <summary>
        /// Renderers switched off by Hide; Clear turns each one back on, so anything hidden must go
        /// through Hide to be restored.
        /// </summary>
        readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// Far-end transforms of every street attached here, folded into Hash so that moving a
        /// neighbour rebuilds the deck.
        /// </summary>
        readonly List<Transform> watched = new List<Transform>();
        /// <summary>
        /// Streets flagged coveredByBridge by Build; Clear resets the flag on each.
        /// </summary>
        readonly List<PerspectiveStreet> covered = new List<PerspectiveStreet>();
        /// <summary>
        /// Clear destroys only children whose name starts with this prefix, so every generated
        /// object carries it.
        /// </summary>
        const string Prefix = "Bridge · ";
        Transform container;
        int layoutHash;
        /// <summary>
        /// 0 is flat and 1 is fully raised; Raise can push it slightly past 1 during its overshoot.
        /// </summary>
        float lift;
        bool raised;
        /// <summary>
        /// The raise or lower coroutine in progress, null when idle.
        /// </summary>
        Coroutine routine;

        public bool Raised => raised;

        void OnEnable() => Build();
        void OnDisable()
        {
            Clear();
            // Disabling stops a raise or lower part-way; the bridge takes its final pose, as
            // SetRaised does when disabled, and the rebuild on enable shows it.
            if (routine != null) { routine = null; lift = raised ? 1 : 0; }
        }

        void LateUpdate()
        {
            // Rebuilds when nothing is built yet, including after a failed build, or when the
            // fingerprint no longer matches the one stored at the end of Build.
            if (!container || Hash() != layoutHash) Build();
        }

        /// <summary>Layout fingerprint: the far ends of the streets and, in the editor, which streets
        /// attach to this bridge, so any edit that moves them rebuilds the deck.</summary>
        int Hash()
        {
            // Each value is folded in as h * 31 + value, so the result depends on both the values
            // and their order.
            int h = transform.position.GetHashCode();
            foreach (var b in watched) h = h * 31 + (b ? b.position.GetHashCode() : 0);
            // In play mode the set of attached streets is not rescanned, only the positions of
            // their far ends; in the editor, adding or removing a street changes the summed
            // instance IDs.
            if (!Application.isPlaying)
            {
                var board = GetComponentInParent<PerspectiveBoard>();
                if (board)
                    foreach (var street in board.GetComponentsInChildren<PerspectiveStreet>(true))
                        if (street.from == transform || street.to == transform)
                            h = h * 31 + street.GetInstanceID();
            }
            // Every setting that shapes the geometry is included; the raise timing and shake
            // fields are not, since they do not change the built layout.
            h = h * 31 + deckWidth.GetHashCode();
            h = h * 31 + towerScale.GetHashCode();
            h = h * 31 + pierShare.GetHashCode();
            h = h * 31 + railHeight.GetHashCode();
            h = h * 31 + alongAxis.GetHashCode();
            h = h * 31 + shadowOffset.GetHashCode();
            h = h * 31 + shadowOpacity.GetHashCode();
            h = h * 31 + (towerPrefab ? towerPrefab.GetInstanceID() : 0);
            return h;
        }

        void Clear()
        {
            // Null checks skip renderers or streets destroyed since they were recorded.
            foreach (var r in hidden) if (r) r.forceRenderingOff = false;
            foreach (var s in covered) if (s) s.coveredByBridge = false;
            covered.Clear();
            hidden.Clear();
            hinges.Clear();
            rest.Clear();
            shadows.Clear();
            watched.Clear();
            // Walks backwards because DestroyImmediate removes the child at once and shifts the
            // later indices.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i);
                if (child.name.StartsWith(Prefix))
                {
                    // Destroy is deferred to the end of the frame and is only allowed in play
                    // mode, so the editor path needs DestroyImmediate.
                    if (Application.isPlaying) Destroy(child.gameObject);
                    else DestroyImmediate(child.gameObject);
                }
            }
            container = null;
        }

        /// <summary>
        /// forceRenderingOff stops drawing while keeping the component enabled and its settings
        /// intact, which lets Clear restore it exactly.
        /// </summary>
        void Hide(Renderer renderer)
        {
            if (!renderer) return;
            renderer.forceRenderingOff = true;
            hidden.Add(renderer);
        }

        void Build()
        {
            Clear();
            var board = GetComponentInParent<PerspectiveBoard>();
            // Without a board, or outside a valid scene, nothing is built and container stays
            // null, so LateUpdate tries again every frame.
            if (!board || !gameObject.scene.IsValid()) return;

            SpriteRenderer deck = null;
            // The first child sprite named bridge_deck is the template for every plank; with none,
            // the build stops here and container is already set.
            foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
                if (sr.sprite && sr.sprite.name.StartsWith("bridge_deck")) { deck = sr; break; }
            if (!deck) return;

            var wrapper = new GameObject(Prefix + "deck and towers");
            container = wrapper.transform;
            container.SetParent(transform, false);
            // World position on the node with identity world rotation, so generated parts are laid
            // out on world axes whatever the node's rotation.
            container.position = transform.position;
            container.rotation = Quaternion.identity;

            var streets = new List<(PerspectiveStreet street, Transform other)>();
            foreach (var street in board.GetComponentsInChildren<PerspectiveStreet>(true))
            {
                if (!street.from || !street.to) continue;
                // A street counts if either end is this node; far is whichever end is not.
                var far = street.from == transform ? street.to
                        : street.to == transform ? street.from : null;
                if (far) streets.Add((street, far));
            }
            // Horizontal unit direction from this node to a transform; a point straight above or
            // below gives the zero vector.
            Vector3 Flat(Transform on)
            {
                Vector3 d = on.position - transform.position;
                d.y = 0f;
                return d.normalized;
            }

            // A street leading to another bridge fixes the axis outright, so both halves of a
            // joined crossing line up.
            Vector3 axis = Vector3.zero;
            foreach (var (_, other) in streets)
                if (other.GetComponent<PerspectiveBridge>()) { axis = Flat(other); break; }
            if (axis == Vector3.zero)
            {
                // No neighbouring bridge: take the pair of streets pointing most opposite each other.
                float least = 2f;
                for (int i = 0; i < streets.Count; i++)
                    for (int j = i + 1; j < streets.Count; j++)
                    {
                        float parallel = Vector3.Dot(Flat(streets[i].other), Flat(streets[j].other));
                        if (parallel < least) { least = parallel; axis = Flat(streets[i].other); }
                    }
                // With a single street, its own direction is the axis.
                if (axis == Vector3.zero && streets.Count > 0) axis = Flat(streets[0].other);
            }

            foreach (var (street, other) in streets)
            {
                watched.Add(other);
                // Streets to another bridge, or lying along the axis in either direction, become deck.
                if (!other.GetComponent<PerspectiveBridge>()
                    && Mathf.Abs(Vector3.Dot(Flat(other), axis)) < alongAxis) continue;
                Hide(street.GetComponent<Renderer>());
                street.coveredByBridge = true;
                covered.Add(street);

                var twin = other.GetComponent<PerspectiveBridge>();
                Vector3 bank = transform.position;
                Vector3 far = other.position;
                far.y = bank.y;
                // A far end within 0.1 units of this node in the horizontal plane leaves the
                // street hidden and covered but gives it no leaf.
                if ((far - bank).sqrMagnitude < 0.01f) continue;

                // At a joint with another bridge the two leaves meet halfway.
                Vector3 keyAt = twin ? Vector3.Lerp(far, bank, 0.5f) : Vector3.Lerp(far, bank, pierShare);
                // Forward runs from the hinge toward this node, so tipping about the hinge's local
                // x in Pose lifts the node end of the leaf.
                Vector3 dir = (bank - keyAt).normalized;
                Quaternion look = Quaternion.LookRotation(dir, Vector3.up);

                var hinge = new GameObject(Prefix + "leaf").transform;
                hinge.SetParent(container, false);
                // The small heights (leaf 0.03, pier 0.028, shadows 0.012 and 0.011) keep
                // overlapping planks out of one plane.
                hinge.SetPositionAndRotation(keyAt + Vector3.up * 0.03f, look);
                // Sorting puts the leaf above the pier (+5), and both shadows at -940 below them.
                Plank(deck, hinge, Vector3.Distance(keyAt, bank), deck.sortingOrder + 6);
                hinges.Add(hinge);
                // The flat pose is stored so Pose can apply the tilt on top of it.
                rest.Add(hinge.localRotation);
                // Only leaf shadows go into shadows, so pier shadows never foreshorten.
                var shadow = new GameObject(Prefix + "shadow").transform;
                shadow.SetParent(container, false);
                shadow.SetPositionAndRotation(keyAt + Vector3.up * 0.012f + shadowOffset, look);
                Plank(deck, shadow, Vector3.Distance(keyAt, bank), -940, shadow: true);
                shadows.Add(shadow);

                // Joined bridges meet leaf to leaf with no pier; a near-zero pierShare skips it
                // too.
                if (!twin && pierShare > 0.01f)
                {
                    var pier = new GameObject(Prefix + "pier").transform;
                    pier.SetParent(container, false);
                    pier.SetPositionAndRotation(far + Vector3.up * 0.028f, look);
                    Plank(deck, pier, Vector3.Distance(far, keyAt), deck.sortingOrder + 5);

                    var pierShadow = new GameObject(Prefix + "shadow").transform;
                    pierShadow.SetParent(container, false);
                    pierShadow.SetPositionAndRotation(far + Vector3.up * 0.011f + shadowOffset, look);
                    Plank(deck, pierShadow, Vector3.Distance(far, keyAt), -940, shadow: true);
                }

                // Of two joined bridges only one places towers at the shared joint.
                if (towerPrefab && (!twin || GetInstanceID() < twin.GetInstanceID()))
                {
                    // dir is horizontal, so the cross product is a horizontal unit vector across
                    // the deck; towers stand half the deck width plus 0.1 out to each side.
                    Vector3 side = Vector3.Cross(Vector3.up, dir) * (deckWidth * 0.5f + 0.1f);
                    foreach (float sign in new[] { -1f, 1f })
                    {
                        var tower = Instantiate(towerPrefab, container);
                        tower.name = Prefix + "tower";
                        tower.transform.position = keyAt + side * sign;
                        // Scaling from the prefab's own scale means a towerScale of 1 keeps the
                        // prefab's size.
                        tower.transform.localScale = towerPrefab.transform.localScale * towerScale;
                    }
                }
            }

            // The original deck sprite and the junction sprites outside the container are hidden;
            // the generated planks replace them.
            Hide(deck);
            foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
                if (sr.sprite && sr.sprite.name.StartsWith("junction") && !sr.transform.IsChildOf(container))
                    Hide(sr);
            // Generated objects are never saved into the scene or a build; OnEnable and LateUpdate
            // recreate them.
            foreach (var child in container.GetComponentsInChildren<Transform>(true))
                child.gameObject.hideFlags = HideFlags.DontSave | HideFlags.DontSaveInBuild;
            // Standees inside the container, such as towers, are refreshed after their transforms
            // are set.
            foreach (var standee in container.GetComponentsInChildren<PerspectiveStandee>(true))
                standee.Refresh();

            // The fingerprint is stored only after a full build, and Pose reapplies the current
            // lift so a rebuild during a raise keeps the leaf angle.
            layoutHash = Hash();
            Pose();
        }

        /// <summary>
        /// Stretches the deck sprite into a plank lying flat, running forward from the parent's origin
        /// for the given length and deckWidth wide. Planks that are not shadows get side rails.
        /// </summary>
        void Plank(SpriteRenderer source, Transform parent, float length, int order, bool shadow = false)
        {
            var holder = new GameObject(Prefix + "planks").transform;
            holder.SetParent(parent, false);
            var renderer = holder.gameObject.AddComponent<SpriteRenderer>();
            renderer.sprite = source.sprite;
            renderer.sharedMaterial = source.sharedMaterial;
            renderer.color = shadow ? new Color(0f, 0f, 0f, shadowOpacity) : source.color;
            renderer.sortingLayerID = source.sortingLayerID;
            renderer.sortingOrder = order;

            Vector3 size = renderer.sprite.bounds.size;
            Vector3 centre = renderer.sprite.bounds.center;
            // Example: a sprite 2 units wide and a 7-unit plank give sx = 3.5; the 0.001 floor
            // avoids dividing by a zero-size sprite.
            float sx = length / Mathf.Max(0.001f, size.x);
            float sy = deckWidth / Mathf.Max(0.001f, size.y);
            // The sprite lies flat facing up, its width along the parent's forward and its height
            // across it.
            holder.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.right);
            holder.localScale = new Vector3(sx, sy, 1f);
            // The pivot-to-centre offset, rotated and scaled, is subtracted so the plank spans 0
            // to length along forward wherever the sprite's pivot is.
            holder.localPosition = new Vector3(0f, 0f, length * 0.5f) - holder.localRotation * new Vector3(centre.x * sx, centre.y * sy, 0f);

            // Shadows and a near-zero rail height get no rails.
            if (shadow || railHeight <= 0.001f) return;
            //  Rails stand up along both edges of the plank.
            float sz = railHeight / Mathf.Max(0.001f, size.y);
            foreach (float side in new[] { -1f, 1f })
            {
                var rail = new GameObject(Prefix + "rail").transform;
                rail.SetParent(parent, false);
                var railRenderer = rail.gameObject.AddComponent<SpriteRenderer>();
                railRenderer.sprite = source.sprite;
                railRenderer.sharedMaterial = source.sharedMaterial;
                // Rails reuse the deck sprite, darkened and shifted warmer, with the same alpha.
                railRenderer.color = new Color(source.color.r * 0.5f, source.color.g * 0.45f, source.color.b * 0.42f, source.color.a);
                railRenderer.sortingLayerID = source.sortingLayerID;
                railRenderer.sortingOrder = order + 1;
                // Stands the sprite upright with its width along the parent's forward, so each
                // rail runs the length of the plank.
                rail.localRotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
                rail.localScale = new Vector3(sx, sz, 1f);
                // Each rail sits on one edge of the plank, centred at half its height and sunk
                // 0.03 so it meets the deck.
                rail.localPosition = new Vector3(side * deckWidth * 0.5f, railHeight * 0.5f - 0.03f, length * 0.5f) - rail.localRotation * new Vector3(centre.x * sx, centre.y * sz, 0f);
            }
        }

        void Pose()
        {
            for (int i = 0; i < hinges.Count; i++)
            {
                // Example: raiseAngle 64 and lift 0.5 tip the leaf 32° about its hinge from the
                // stored flat pose.
                if (hinges[i]) hinges[i].localRotation = rest[i] * Quaternion.Euler(-raiseAngle * lift, 0f, 0f);
                // The shadow shrinks along its length by the cosine of the tilt, 64° giving about
                // 0.44; the 0.02 floor stops it collapsing or flipping.
                if (i < shadows.Count && shadows[i])
                    shadows[i].localScale = new Vector3(1f, 1f, Mathf.Max(0.02f, Mathf.Cos(raiseAngle * lift * Mathf.Deg2Rad)));
            }
        }

        public void SetRaised(bool up, bool animate = true)
        {
            // Repeating the current state does nothing, so an animation already heading there is
            // not restarted.
            if (up == raised) return;
            raised = up;
            // A new animation starts from the current lift, so a reversal partway through
            // continues smoothly.
            if (routine != null) StopCoroutine(routine);
            routine = null;
            // Coroutines cannot run in the editor or on an inactive object, so those cases and
            // non-animated calls snap straight to the final pose.
            if (!animate || !Application.isPlaying || !isActiveAndEnabled) { lift = up ? 1 : 0; Pose(); return; }
            routine = StartCoroutine(up ? Raise() : Lower());
        }

        System.Collections.IEnumerator Raise()
        {
            yield return new WaitForSeconds(raiseDelay);
            var settings = GetComponentInParent<LevelCameraSettings>();
            // Looks for Sfx under the level's camera settings first, falling back to any in the
            // scene.
            var sfx = settings ? settings.GetComponentInChildren<Sfx>(true) : Object.FindFirstObjectByType<Sfx>();
            if (sfx) sfx.PlayBridge();
            var view = settings ? settings.worldCamera : Camera.main;
            // The shake lasts 90% of the raise time.
            CameraShake.Kick(view, shake, raiseSeconds * 0.9f);
            float from = lift;
            for (float t = 0f; t < 1f; t += Time.deltaTime / raiseSeconds)
            {
                // A bit of overshoot and a shudder
                float pose = 1f - Mathf.Pow(1f - t, 3f) + Mathf.Sin(t * Mathf.PI) * 0.07f;
                // During the first 18% of the raise, lift wobbles by up to 0.015 through one and a
                // half cycles.
                float shudder = t < 0.18f ? Mathf.Sin(t / 0.18f * Mathf.PI * 3f) * 0.015f : 0f;
                // LerpUnclamped keeps the overshoot above 1, which Lerp would clamp away.
                lift = Mathf.LerpUnclamped(from, 1f, pose) + shudder;
                Pose();
                yield return null;
            }
            // The loop ends before t reaches 1, so the final pose is set exactly.
            lift = 1f;
            Pose();
            // A smaller, shorter kick marks the leaves settling.
            CameraShake.Kick(view, shake * 0.6f, 0.22f);
            routine = null;
        }

        System.Collections.IEnumerator Lower()
        {
            float from = lift;
            for (float t = 0f; t < 1f; t += Time.deltaTime / lowerSeconds)
            {
                // SmoothStep eases in and out with no overshoot, delay or shake.
                lift = Mathf.Lerp(from, 0f, Mathf.SmoothStep(0f, 1f, t));
                Pose();
                yield return null;
            }
            lift = 0f;
            Pose();
            routine = null;
        }
    }

    /// <summary>
    /// Shakes a camera and puts it back: the position is captured on the first shake and restored
    /// when the shaking ends, after which the level's camera settings are reapplied if there are any.
    /// </summary>
    public sealed class CameraShake : MonoBehaviour
    {
        /// <summary>
        /// The state of the current shake; origin is the camera position restored when it ends.
        /// </summary>
        float amplitude;
        float duration;
        float elapsed;
        Vector3 origin;
        bool active;

        public static void Kick(Camera camera, float amplitude, float seconds)
        {
            // A missing camera or non-positive strength or length is ignored; the component is
            // added to the camera on first use.
            if (!camera || amplitude <= 0f || seconds <= 0f) return;
            var shake = camera.GetComponent<CameraShake>();
            if (!shake) shake = camera.gameObject.AddComponent<CameraShake>();
            if (!shake.active)
            {
                // The origin is captured only when no shake is running, so overlapping kicks never
                // record an already shaken position as home.
                shake.origin = camera.transform.position;
                shake.active = true;
            }
            else if (shake.amplitude * (1f - shake.elapsed / shake.duration) > amplitude)
            {
                return; //  a stronger shake already happening
            }
            shake.amplitude = amplitude;
            shake.duration = seconds;
            shake.elapsed = 0f;
        }

        void LateUpdate()
        {
            if (!active) return;
            // Unscaled time keeps the shake running and ending on time when the game's time scale
            // changes.
            elapsed += Time.unscaledDeltaTime;
            // The strength fades linearly to zero over the duration.
            float fade = 1f - elapsed / duration;
            if (fade <= 0f) { Stop(); return; }
            float t = Time.unscaledTime;
            // Perlin noise minus 0.5 is centred on zero; different frequencies and seeds keep the
            // sideways and vertical jitter uncorrelated.
            Vector3 shake = transform.right * (Mathf.PerlinNoise(t * 34f, 0.3f) - 0.5f)
                          + transform.up * (Mathf.PerlinNoise(0.7f, t * 37f) - 0.5f);
            // Each frame sets the camera's position from the fixed origin, overriding any other
            // position change while shaking.
            transform.position = origin + shake * (2f * amplitude * fade);
        }

        void Stop()
        {
            active = false;
            transform.position = origin;
            var settings = GetComponentInParent<LevelCameraSettings>();
            // The level's camera settings are reapplied after the position is restored.
            if (settings) settings.Apply(true);
        }

        /// <summary>
        /// Disabling mid-shake still restores the camera.
        /// </summary>
        void OnDisable() { if (active) Stop(); }
    }
}
