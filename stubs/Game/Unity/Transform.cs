// Stand-in for the engine's Transform: the parent/child tree with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        // ---- Local pose ----

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => m_localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        // ---- World pose ----

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // ---- Space conversions (parent transforms composed one level at a time) ----

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            return Vector3.Scale(Reciprocal(m_localScale), Quaternion.Inverse(m_localRotation) * (p - m_localPosition));
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

        private static Vector3 Reciprocal(Vector3 s) =>
            new Vector3(s.x != 0f ? 1f / s.x : 0f, s.y != 0f ? 1f / s.y : 0f, s.z != 0f ? 1f / s.z : 0f);

        // ---- Hierarchy ----

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        /// <summary>
        /// An index outside 0 to childCount - 1 throws the list's ArgumentOutOfRangeException here,
        /// where Unity raises a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent || destroyed) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform a child of itself or of one of its children.");
                return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool was = m_gameObject.activeInHierarchy;
            Transform old = m_parent;
            Engine.Reparent(this, parent);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                localScale = Vector3.Scale(scale, Reciprocal(parentScale));
            }
            Engine.SendToComponents(m_gameObject, "OnTransformParentChanged");
            if (old != null) Engine.SendToComponents(old.m_gameObject, "OnTransformChildrenChanged");
            if (parent != null) Engine.SendToComponents(parent.m_gameObject, "OnTransformChildrenChanged");
            bool now = m_gameObject.activeInHierarchy;
            if (!was && now) Engine.Activate(m_gameObject);
            else if (was && !now) Engine.Deactivate(m_gameObject);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == parent) return true;
            return false;
        }

        // A direct child by name, or a path of names ("A/B/C"); inactive children count.
        public Transform Find(string n)
        {
            // A null name gives null here; Unity's Find throws ArgumentNullException instead.
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (!child.destroyed && child.name == part) { next = child; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public Transform FindChild(string n) => Find(n);

        public int GetSiblingIndex() => m_parent == null ? Engine.RootIndex(this) : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) { Engine.SetRootIndex(this, index); return; }
            List<Transform> list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
            Engine.SendToComponents(m_parent.m_gameObject, "OnTransformChildrenChanged");
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// The loop runs over a copy of the child list, so children reparented or reordered during
        /// a foreach are still visited in their old order. Unity's enumerator reads childCount and
        /// GetChild live on each step.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }
}
