// Stands in for the Unity engine: Transform (local TRS kept; world values computed through the parents).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        protected Transform() { }

        // Change stamps: every local change takes a new tick, so cached world data is valid while the
        // greatest stamp along the parent chain is unchanged.
        internal static int s_Tick;
        internal int m_Stamp;
        internal static readonly List<Transform> s_Touched = new List<Transform>();
        internal bool m_InTouched;
        internal void Touch()
        {
            m_Stamp = ++s_Tick;
            if (!m_InTouched) { m_InTouched = true; s_Touched.Add(this); }
        }
        internal int ChainStamp { get { int m = 0; for (var t = this; t != null; t = t.m_Parent) if (t.m_Stamp > m) m = t.m_Stamp; return m; } }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; Touch(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); Touch(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; Touch(); } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the parents' scales component by component and ignores their rotations,
        /// unlike Unity, which derives the lossy scale from the world matrix, so under a rotated
        /// parent with non-uniform scale the two results differ.
        /// </summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? v : m_Parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            return DivScale(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            var r = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent == null ? r : m_Parent.TransformVector(r);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (m_Parent != null) v = m_Parent.InverseTransformVector(v);
            return DivScale(Quaternion.Inverse(m_LocalRotation) * v, m_LocalScale);
        }
        internal static Vector3 DivScale(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) =>
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException here, while Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];
        public int GetSiblingIndex() => m_Parent == null ? RootIndex() : m_Parent.m_Children.IndexOf(this);
        private int RootIndex() { int i = 0; foreach (var r in gameObject.scene.GetRootGameObjects()) { if (r == gameObject) return i; i++; } return 0; }
        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            var cur = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in cur.m_Children) if (c.m_GameObject.m_Name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        public IEnumerator GetEnumerator() => new List<Transform>(m_Children).GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is object && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to itself or one of its children."); return; }
            var go = m_GameObject;
            bool was = go.IsLive;
            if (worldPositionStays)
            {
                var pos = position; var rot = rotation; var sc = lossyScale;
                SetParentRaw(p);
                position = pos; rotation = rot;
                localScale = p == null ? sc : DivScale(sc, p.lossyScale);
            }
            else SetParentRaw(p);
            if (was != go.IsLive) go.Propagate(!was);
        }
        internal void SetParentRaw(Transform p)
        {
            if (ReferenceEquals(m_Parent, p)) return;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else if (p != null) m_GameObject.m_SceneHandle = 0;
            if (p == null) m_GameObject.m_SceneHandle = m_Parent != null ? m_Parent.gameObject.RootObject.m_SceneHandle : m_GameObject.m_SceneHandle;
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            Touch();
        }
        // Hands this transform's place in the hierarchy to a replacement (AddComponent<RectTransform>).
        internal void MoveTo(Transform n)
        {
            n.m_LocalPosition = m_LocalPosition; n.m_LocalRotation = m_LocalRotation; n.m_LocalScale = m_LocalScale;
            n.m_Parent = m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = n;
            foreach (var c in m_Children) { c.m_Parent = n; n.m_Children.Add(c); }
            m_Children.Clear(); m_Parent = null;
            n.Touch();
        }
    }
}
