// Stand-in for Unity's RectTransform: anchors, pivot, size and the rect computed from the parent's rect (a root canvas is the screen).
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition = Vector2.zero;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        // The local position this rect last wrote into the Transform; a different value means the
        // position was set from outside (position/localPosition), so anchoredPosition follows it.
        [SerializeField] private Vector2 m_Pushed = Vector2.zero;

        public Vector2 anchorMin { get { Pull(); return m_AnchorMin; } set { Pull(); m_AnchorMin = value; Changed(true); } }
        public Vector2 anchorMax { get { Pull(); return m_AnchorMax; } set { Pull(); m_AnchorMax = value; Changed(true); } }
        public Vector2 pivot { get { Pull(); return m_Pivot; } set { Pull(); m_Pivot = value; Changed(false); } }
        public Vector2 anchoredPosition { get { Pull(); return m_AnchoredPosition; } set { Pull(); m_AnchoredPosition = value; Changed(false); } }
        public Vector2 sizeDelta { get { Pull(); return m_SizeDelta; } set { Pull(); m_SizeDelta = value; Changed(true); } }

        public Vector3 anchoredPosition3D
        {
            get { Vector2 p = anchoredPosition; return new Vector3(p.x, p.y, localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); Vector3 l = localPosition; localPosition = new Vector3(l.x, l.y, value.z); m_Pushed = new Vector2(l.x, l.y); }
        }

        public Vector2 offsetMin
        {
            get { Pull(); return m_AnchoredPosition - Mul(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Mul(offset, Vector2.one - m_Pivot);
                Changed(true);
            }
        }

        public Vector2 offsetMax
        {
            get { Pull(); return m_AnchoredPosition + Mul(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Mul(offset, m_Pivot);
                Changed(true);
            }
        }

        /// <summary>The rect in this transform's own space (origin at the pivot).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                Vector2 p = IsScreenRoot() ? new Vector2(0.5f, 0.5f) : m_Pivot;
                return new Rect(-p.x * size.x, -p.y * size.y, size.x, size.y);
            }
        }

        // A rect with a Canvas and no RectTransform parent is a root canvas and covers the screen.
        private bool IsScreenRoot()
        {
            // Any root Canvas counts here, whatever its render mode. In Unity a world-space root
            // canvas keeps its own size instead of covering the screen.
            return !(parent is RectTransform) && gameObject != null && GetComponent<Canvas>() != null;
        }

        private Rect ParentRect()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        private Vector2 Size()
        {
            // Uses the raw screen size. In Unity a root canvas's size is the screen size divided
            // by its scale factor, so a CanvasScaler changes it.
            if (IsScreenRoot()) return new Vector2(Screen.width, Screen.height);
            Rect pr = ParentRect();
            return new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x), pr.height * (m_AnchorMax.y - m_AnchorMin.y)) + m_SizeDelta;
        }

        // Where this rect's pivot sits in the parent's space.
        private Vector2 LocalPoint()
        {
            if (IsScreenRoot()) return new Vector2(Screen.width / 2f, Screen.height / 2f);
            return AnchorReference() + m_AnchoredPosition;
        }

        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            Vector2 min = new Vector2(pr.x + pr.width * m_AnchorMin.x, pr.y + pr.height * m_AnchorMin.y);
            Vector2 max = new Vector2(pr.x + pr.width * m_AnchorMax.x, pr.y + pr.height * m_AnchorMax.y);
            return min + Mul(max - min, m_Pivot);
        }

        // Takes over a position written through the Transform (position, localPosition, SetParent
        // keeping the world position).
        private void Pull()
        {
            Vector3 l = localPosition;
            if (l.x == m_Pushed.x && l.y == m_Pushed.y) return;
            m_Pushed = new Vector2(l.x, l.y);
            if (!IsScreenRoot()) m_AnchoredPosition = m_Pushed - AnchorReference();
        }

        private void Push()
        {
            Vector2 p = LocalPoint();
            Vector3 l = localPosition;
            if (l.x != p.x || l.y != p.y) localPosition = new Vector3(p.x, p.y, l.z);
            m_Pushed = p;
        }

        private void Changed(bool sizeChanged)
        {
            Push();
            if (sizeChanged) PushChildren(this);
        }

        private static void PushChildren(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                RectTransform child = t.GetChild(i) as RectTransform;
                if (child == null) continue;
                child.Pull();
                child.Push();
                PushChildren(child);
            }
        }

        /// <summary>Brings the Transform positions of this rect and its ancestors up to date with their layout.</summary>
        public void ForceUpdateRectTransforms()
        {
            var chain = new List<RectTransform>();
            for (Transform t = this; t != null; t = t.parent)
                if (t is RectTransform rt) chain.Add(rt);
            for (int i = chain.Count - 1; i >= 0; i--) { chain[i].Pull(); chain[i].Push(); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Pull();
            int i = (int)axis;
            Rect pr = ParentRect();
            float parentSize = i == 0 ? pr.width : pr.height;
            Set(ref m_SizeDelta, i, size - parentSize * (Get(m_AnchorMax, i) - Get(m_AnchorMin, i)));
            Changed(true);
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            Pull();
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Set(ref m_AnchorMin, axis, anchor);
            Set(ref m_AnchorMax, axis, anchor);
            Set(ref m_SizeDelta, axis, size);
            float pv = Get(m_Pivot, axis);
            Set(ref m_AnchoredPosition, axis, end ? -inset - size * (1f - pv) : inset + size * pv);
            Changed(true);
        }

        internal static float Get(Vector2 v, int axis) { return axis == 0 ? v.x : v.y; }
        internal static void Set(ref Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; }
        private static Vector2 Mul(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }

        /// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Corners in world space (screen pixels under an overlay canvas).</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            ForceUpdateRectTransforms();
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }
}
