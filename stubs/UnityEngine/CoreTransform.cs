// Stand-in for the Unity engine: the transform hierarchy with real positions, rotations and scales.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        [NonSerialized] public bool hasChanged = true;
        // A change to a transform moves everything under it too.
        void Changed() { hasChanged = true; foreach (Transform c in m_children) c.Changed(); }

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string n in path.Split('/')) { t = t.m_children.Find(c => c && c.name == n); if (t is null) return null; }
            return t;
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t is not null; t = t.m_parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// Nothing here stops p from being this transform or one below it, which would make a
        /// cycle. Unity refuses such a parent and logs an error.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.m_destroyed) p = null;
            if (ReferenceEquals(p, m_parent)) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Changed();
            if (was != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, !was);
        }

        public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; Changed(); } }
        public Quaternion localRotation { get => m_localRotation; set { m_localRotation = value; Changed(); } }
        public Vector3 localScale { get => m_localScale; set { m_localScale = value; Changed(); } }
        public Vector3 position
        {
            get => m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent is null ? m : m_parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }
}
