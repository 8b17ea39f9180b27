// Stand-in for Unity (UnityEngine.Transform): written from the game's calls; draws and sounds nothing.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentRef;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] internal Vector3 m_LocalPosition;
        [NonSerialized] internal Quaternion m_LocalRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 m_LocalScale = Vector3.one;

        public virtual Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; version++; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; version++; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; version++; } }

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();

        // World matrices are kept until any transform changes; rect transforms, whose layout moves
        // them without a setter, are computed afresh.
        internal static int version;
        [NonSerialized] int cachedVersion = -1;
        [NonSerialized] bool inverseCached;
        [NonSerialized] Matrix4x4 cachedToWorld, cachedToLocal;
        bool Cacheable { get { for (var t = this; t != null; t = t.parentRef) if (t is RectTransform) return false; return true; } }
        Matrix4x4 ToWorld => parentRef == null ? LocalMatrix : parentRef.localToWorldMatrix * LocalMatrix;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (!Cacheable) return ToWorld;
                if (cachedVersion != version) { cachedToWorld = ToWorld; cachedVersion = version; inverseCached = false; }
                return cachedToWorld;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var m = localToWorldMatrix;
                if (!Cacheable) return m.inverse;
                if (!inverseCached) { cachedToLocal = m.inverse; inverseCached = true; }
                return cachedToLocal;
            }
        }
        Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPosition, m_LocalRotation, m_LocalScale);

        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentRef == null ? m_LocalRotation : parentRef.rotation * m_LocalRotation;
            set { m_LocalRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value; version++; }
        }
        /// <summary>
        /// Parent and local scales are multiplied per axis, ignoring rotation, while Unity derives
        /// lossy scale from the whole world matrix.
        /// </summary>
        public Vector3 lossyScale => parentRef == null ? m_LocalScale : Vector3.Scale(parentRef.lossyScale, m_LocalScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentRef) if (t == p) return true;
            return false;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public int GetSiblingIndex() => parentRef == null ? World.RootIndex(this) : parentRef.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // With no parent the call does nothing here, while Unity reorders root objects within
            // their scene.
            if (parentRef == null) return;
            parentRef.children.Remove(this);
            parentRef.children.Insert(Mathf.Clamp(index, 0, parentRef.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRef) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            parentRef?.children.Remove(this);
            parentRef = p;
            version++;
            if (p != null)
            {
                p.children.Add(this);
                if (gameObject.scene != p.gameObject.scene) gameObject.SetSceneRecursive(p.gameObject.scene);
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            World.ActiveChanged(gameObject, was);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;

    }
}
