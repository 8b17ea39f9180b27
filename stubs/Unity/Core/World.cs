// Stand-in for Unity: the engine's one world — objects, lifecycle, coroutines, copies, destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class World
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int assetDepth, deferDepth;
        static readonly List<Component> deferred = new List<Component>();
        static int nextOrder;

        // ---------- scene membership ----------
        internal static Scene NewObjectScene() => assetDepth > 0 ? default : SceneManager.loadingScene.IsValid() ? SceneManager.loadingScene : SceneManager.GetActiveScene();
        internal static bool Live(GameObject g) => !g.destroyed && g.scene.IsValid();
        internal static void Register(GameObject g) { if (!objects.Contains(g)) objects.Add(g); }
        internal static int RootIndex(Transform t) => objects.Where(g => g.transform.parent == null && g.scene == t.gameObject.scene).ToList().IndexOf(t.gameObject);

        internal static IEnumerable<Object> Find(Type type, bool inactive)
        {
            foreach (var g in objects.ToArray())
            {
                if (!Live(g) || !inactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.components.ToArray())
                    if (type.IsInstanceOfType(c) && !c.destroyed && (inactive || c.IsEnabled || !(c is Behaviour))) yield return c;
            }
        }

        internal static IEnumerable<GameObject> InChildren(GameObject g, bool inactive)
        {
            if (!inactive && !g.activeInHierarchy) yield break;
            yield return g;
            foreach (var t in g.transform.children.ToArray())
                foreach (var x in InChildren(t.gameObject, inactive)) yield return x;
        }

        // ---------- components ----------
        internal static void Attach(GameObject g, Component c)
        {
            c.owner = g;
            c.order = nextOrder++;
            g.components.Add(c);
        }

        internal static Component ReplaceTransform(GameObject g, Type type)
        {
            var old = g.components.Count > 0 ? g.transform : null;
            if (old != null && old.GetType() == type) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.owner = g;
            if (old == null) { g.components.Insert(0, t); return t; }
            t.parentRef = old.parentRef;
            t.children.AddRange(old.children);
            foreach (var c in t.children) c.parentRef = t;
            if (old.parentRef != null) old.parentRef.children[old.parentRef.children.IndexOf(old)] = t;
            t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
            Transform.version++;
            g.components[0] = t;
            old.destroyed = true;
            Added(t);
            return t;
        }

        internal static void Added(Component c)
        {
            if (deferDepth > 0) { deferred.Add(c); return; }
            if (Live(c.gameObject) && c.gameObject.activeInHierarchy) Activate(new[] { c });
        }

        static readonly Dictionary<Type, int> execOrders = new Dictionary<Type, int>();
        /// <summary>
        /// Only the DefaultExecutionOrder attribute sets the order here, and Unity's project Script
        /// Execution Order settings are not applied.
        /// </summary>
        static int ExecOrder(Component c) => execOrders.TryGetValue(c.GetType(), out var o) ? o
            : execOrders[c.GetType()] = c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        internal static IEnumerable<Component> Ordered(IEnumerable<Component> cs) => cs.OrderBy(ExecOrder).ThenBy(c => c.order);

        static void Activate(IEnumerable<Component> cs)
        {
            foreach (var c in cs.ToList())
            {
                if (c.destroyed || c.awoken || !Live(c.gameObject) || !c.gameObject.activeInHierarchy) continue;
                c.awoken = true;
                Invoke(c, "Awake");
                if (c.IsEnabled && !c.destroyed && c.gameObject.activeInHierarchy && !c.enabledDelivered) { c.enabledDelivered = true; Invoke(c, "OnEnable"); }
            }
        }

        internal static void BeginDefer() => deferDepth++;
        internal static void EndDefer()
        {
            if (--deferDepth > 0) return;
            var list = deferred.ToList();
            deferred.Clear();
            Activate(list);
        }

        internal static void ActiveChanged(GameObject g, bool wasActive)
        {
            if (!Live(g)) return;
            bool now = g.activeInHierarchy;
            if (now == wasActive) return;
            var all = InChildren(g, true).Where(x => x.activeSelf || x == g).SelectMany(x => x.components).ToList();
            if (now)
            {
                if (deferDepth > 0) { deferred.AddRange(all); return; }
                foreach (var c in all.Where(c => !c.awoken)) { Activate(new[] { c }); }
                foreach (var c in all) EnableDelivery(c);
            }
            else
            {
                foreach (var c in all) EnableDelivery(c);
                foreach (var co in coroutines.ToArray())
                    if (co.owner != null && co.owner.gameObject != null && !co.owner.gameObject.activeInHierarchy) co.Stop();
            }
        }

        internal static void EnabledChanged(Behaviour b) { if (Live(b.gameObject) && deferDepth == 0) { if (!b.awoken) Activate(new[] { b }); else EnableDelivery(b); } }

        static void EnableDelivery(Component c)
        {
            if (c.destroyed || !c.awoken) return;
            bool want = c.IsEnabled && c.gameObject.activeInHierarchy;
            if (want == c.enabledDelivered) return;
            c.enabledDelivered = want;
            Invoke(c, want ? "OnEnable" : "OnDisable");
        }

        // ---------- reflection calls ----------
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Method(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var x = t; x != null && m == null && x != typeof(Object); x = x.BaseType)
                m = x.GetMethods(AnyInstance | BindingFlags.DeclaredOnly).FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == 0);
            return methods[(t, name)] = m;
        }

        internal static void Invoke(Object o, string name)
        {
            var m = Method(o.GetType(), name);
            if (m == null) return;
            try { if (m.Invoke(o, null) is IEnumerator e && o is MonoBehaviour mb && name == "Start") StartCoroutine(mb, e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // ---------- frames ----------
        internal static void Frame()
        {
            // A frame here runs only Start, Update, yield-null coroutines and LateUpdate; unlike
            // Unity, there is no FixedUpdate call and no physics step.
            var live = objects.Where(g => Live(g) && g.activeInHierarchy).SelectMany(g => g.components).Where(c => c.awoken && !c.destroyed).ToList();
            foreach (var c in Ordered(live.Where(c => !c.started && c.enabledDelivered)).ToList())
            {
                if (c.destroyed || !c.enabledDelivered || c.started) continue;
                c.started = true;
                Invoke(c, "Start");
            }
            live = Ordered(live).ToList();
            foreach (var c in live) if (c.started && c.enabledDelivered && !c.destroyed) Invoke(c, "Update");
            StepCoroutines(false);
            foreach (var c in live) if (c.started && c.enabledDelivered && !c.destroyed) Invoke(c, "LateUpdate");
        }

        internal static void EndOfFrame()
        {
            // End-of-frame coroutines resume before queued destroys run here, whereas Unity
            // finishes delayed Destroy calls before rendering and so before WaitForEndOfFrame
            // resumes.
            StepCoroutines(true);
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToList();
                pendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            // A Transform passed here takes its whole GameObject down in the branch below, whereas
            // Unity refuses to destroy a Transform and logs an error.
            if (o is GameObject g)
            {
                foreach (var t in g.transform.children.ToArray()) DestroyNow(t.gameObject);
                foreach (var c in g.components.ToArray().Reverse()) DestroyComponent(c);
                g.transform.parentRef?.children.Remove(g.transform);
                g.destroyed = true;
                objects.Remove(g);
            }
            else if (o is Transform tr) DestroyNow(tr.gameObject);
            else if (o is Component c) { DestroyComponent(c); c.owner?.components.Remove(c); }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c.enabledDelivered) { c.enabledDelivered = false; Invoke(c, "OnDisable"); }
            foreach (var co in coroutines.Where(x => x.owner == c).ToList()) co.Stop();
            if (c.awoken) Invoke(c, "OnDestroy");
            c.destroyed = true;
        }

        // ---------- coroutines ----------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            co.Step(false);
            return co;
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
                if (!co.done && co.owner && co.owner.gameObject.activeInHierarchy) co.Step(endOfFrame);
                else if (!co.owner) co.Stop();
        }

        // ---------- copies (Instantiate) ----------
        internal static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<object, object>();
                BeginDefer();
                var copy = CopyTree(srcGo, map);
                copy.name = srcGo.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map, IsEngine(c.GetType()));
                var t = copy.transform;
                if (parent != null) t.SetParent(parent, false);
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
                var scene = parent != null ? parent.gameObject.scene : NewObjectScene();
                copy.SetSceneRecursive(scene);
                foreach (var g in InChildren(copy, true)) { Register(g); deferred.AddRange(g.components); }
                EndDefer();
                return (Object)map[original];
            }
            var o = original.CloneAsset();
            o.name = original.name + "(Clone)";
            return o;
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name, default(Scene)) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            g.active = src.active;
            map[src] = g;
            foreach (var c in src.components)
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(g, n);
                map[c] = n;
            }
            var st = src.transform; var nt = g.transform;
            nt.m_LocalPosition = st.m_LocalPosition; nt.m_LocalRotation = st.m_LocalRotation; nt.m_LocalScale = st.m_LocalScale;
            foreach (var child in st.children)
            {
                var cc = CopyTree(child.gameObject, map).transform;
                cc.parentRef = nt;
                nt.children.Add(cc);
            }
            return g;
        }

        static bool IsEngine(Type t) => (t.Namespace ?? "").StartsWith("UnityEngine") || (t.Namespace ?? "").StartsWith("TMPro");

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, bool all)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !all) continue;
                    bool engine = all || IsEngine(t);
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, engine));
                }
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool engine)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                // Plain delegates are carried into the copy, retargeted to copied objects; Unity
                // does not serialize them, so its clone keeps what the constructor set.
                case Delegate d:
                    return Delegate.Combine(d.GetInvocationList().Select(x => x.Target is Object ot && map.TryGetValue(ot, out var nt)
                        ? Delegate.CreateDelegate(x.GetType(), nt, x.Method) : x).ToArray());
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, engine), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) list.Add(CopyValue(x, map, engine));
                    return list;
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (type.IsValueType || type.IsSerializable || engine && IsEngine(type))
            {
                if (type.IsValueType && !type.IsSerializable) return v;
                var copy = type.IsValueType ? v : type.GetConstructor(AnyInstance, Type.EmptyTypes) != null ? Activator.CreateInstance(type, true)
                    : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(v, copy, map, engine);
                return copy;
            }
            // Dictionaries and hash sets are copied shallowly here, while Unity does not serialize
            // them, so its clone keeps whatever the constructor made.
            if (type.IsGenericType && (v is IDictionary || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(type, v);
            return engine ? v : null;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal void Stop() => done = true;

        bool Ready(bool endOfFrame)
        {
            switch (waiting)
            {
                case null: return !endOfFrame;
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds w: return !endOfFrame && Time.time >= w.until;
                case WaitForSecondsRealtime r: return !endOfFrame && Time.realtimeSinceStartup >= r.until;
                case Coroutine c: return !endOfFrame && c.done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                // Any other yielded value waits just one frame here, whereas Unity's
                // WaitForFixedUpdate, for instance, waits for the next fixed step.
                default: return !endOfFrame;
            }
        }

        internal void Step(bool endOfFrame)
        {
            if (done) return;
            if (!started) started = true;
            else if (!endOfFrame && lastFrame == Time.frameCount || !Ready(endOfFrame)) return;
            lastFrame = Time.frameCount;
            waiting = null;
            while (stack.Count > 0 && !done)
            {
                bool next;
                try { next = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!next) { stack.Pop(); continue; }
                var cur = stack.Peek().Current;
                if (cur is IEnumerator nested) { stack.Push(nested); continue; }
                if (cur is WaitForSeconds w) w.until = Time.time + w.seconds;
                if (cur is WaitForSecondsRealtime r) r.until = Time.realtimeSinceStartup + r.seconds;
                waiting = cur;
                return;
            }
            done = true;
        }
        bool started;
        int lastFrame = -1;
    }

    public sealed class WaitForEndOfFrame { }
    public sealed class WaitForSeconds
    {
        internal readonly float seconds; internal float until;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds; internal float until;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }
}
