// Stand-in for Unity's layout groups (LayoutGroup, Horizontal/VerticalLayoutGroup, GridLayoutGroup): place and size the children in the layout pass.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        /// <summary>
        /// A null padding becomes an empty RectOffset here, whereas Unity stores the value as
        /// given.
        /// </summary>
        public RectOffset padding { get { return m_Padding; } set { m_Padding = value ?? new RectOffset(); } }
        public TextAnchor childAlignment = TextAnchor.UpperLeft;

        // The totals from the last CalculateLayoutInput, per axis.
        private readonly float[] totalMin = new float[2];
        private readonly float[] totalPreferred = new float[2];
        private readonly float[] totalFlexible = new float[2];

        public float minWidth { get { return Totals(0, totalMin); } }
        public float preferredWidth { get { return Totals(0, totalPreferred); } }
        public float flexibleWidth { get { return Totals(0, totalFlexible); } }
        public float minHeight { get { return Totals(1, totalMin); } }
        public float preferredHeight { get { return Totals(1, totalPreferred); } }
        public float flexibleHeight { get { return Totals(1, totalFlexible); } }

        /// <summary>
        /// Reading any size getter reruns CalculateLayoutInput for that axis first, whereas Unity's
        /// getters only read the totals its layout pass stored.
        /// </summary>
        private float Totals(int axis, float[] which) { CalculateLayoutInput(axis); return which[axis]; }

        protected RectTransform rectTransform { get { return (RectTransform)transform; } }

        /// <summary>The active children that take part in layout, in sibling order.</summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    RectTransform child = transform.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeInHierarchy) continue;
                    LayoutElement element = child.GetComponent<LayoutElement>();
                    if (element != null && element.enabled && element.ignoreLayout) continue;
                    list.Add(child);
                }
                return list;
            }
        }

        internal abstract void CalculateLayoutInput(int axis);
        internal abstract void SetLayout(int axis);

        protected void SetLayoutInputForAxis(float min, float preferred, float flexible, int axis)
        {
            totalMin[axis] = min;
            totalPreferred[axis] = preferred;
            totalFlexible[axis] = flexible;
        }

        protected float GetTotalMinSize(int axis) { return totalMin[axis]; }
        protected float GetTotalPreferredSize(int axis) { return totalPreferred[axis]; }
        protected float GetTotalFlexibleSize(int axis) { return totalFlexible[axis]; }

        protected float GetAlignmentOnAxis(int axis)
        {
            int a = (int)childAlignment;
            return axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
        }

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float available = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            float surplus = available - required;
            return (axis == 0 ? padding.left : padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        // Children are pinned to the group's top-left corner and placed from there, y growing down.
        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float? size)
        {
            if (rect == null) return;
            Vector2 up = new Vector2(0f, 1f);
            if (rect.anchorMin != up) rect.anchorMin = up;
            if (rect.anchorMax != up) rect.anchorMax = up;
            Vector2 sizeDelta = rect.sizeDelta;
            if (size.HasValue) RectTransform.Set(ref sizeDelta, axis, size.Value);
            float s = RectTransform.Get(sizeDelta, axis);
            float pivot = RectTransform.Get(rect.pivot, axis);
            Vector2 position = rect.anchoredPosition;
            RectTransform.Set(ref position, axis, axis == 0 ? pos + s * pivot : -pos - s * (1f - pivot));
            if (rect.sizeDelta != sizeDelta) rect.sizeDelta = sizeDelta;
            if (rect.anchoredPosition != position) rect.anchoredPosition = position;
        }

        /// <summary>
        /// Unity's layout groups have no LateUpdate and rebuild only after being marked dirty.
        /// </summary>
        protected virtual void LateUpdate() { LayoutRebuilder.RebuildOncePerFrame(transform); }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
        /// <summary>
        /// childScaleWidth and childScaleHeight are never read here, whereas Unity multiplies child
        /// sizes and positions by the child's local scale when they are set.
        /// </summary>
        public bool childScaleWidth;
        public bool childScaleHeight;
        public bool reverseArrangement;

        private void GetChildSizes(RectTransform child, int axis, bool controlSize, bool forceExpand,
            out float min, out float preferred, out float flexible)
        {
            if (!controlSize)
            {
                min = RectTransform.Get(child.sizeDelta, axis);
                preferred = min;
                flexible = 0f;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (forceExpand) flexible = Mathf.Max(flexible, 1f);
        }

        private List<RectTransform> Ordered()
        {
            var children = rectChildren;
            if (reverseArrangement) children.Reverse();
            return children;
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            var children = Ordered();
            foreach (RectTransform child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        /// <summary>
        /// Totals are recomputed here before placing, whereas Unity uses the totals from its
        /// earlier input pass.
        /// </summary>
        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            CalcAlongAxis(axis, isVertical);
            float size = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            var children = Ordered();
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (RectTransform child in children)
                {
                    GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, required);
                    if (controlSize) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, start + (required - RectTransform.Get(child.sizeDelta, axis)) * alignment, null);
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top;
            float flexMultiplier = 0f;
            float surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                else flexMultiplier = surplus / GetTotalFlexibleSize(axis);
            }
            float lerp = 0f;
            if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                lerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            foreach (RectTransform child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * flexMultiplier;
                if (controlSize) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - RectTransform.Get(child.sizeDelta, axis)) * alignment, null);
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override void CalculateLayoutInput(int axis) { CalcAlongAxis(axis, false); }
        internal override void SetLayout(int axis) { SetChildrenAlongAxis(axis, false); }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override void CalculateLayoutInput(int axis) { CalcAlongAxis(axis, true); }
        internal override void SetLayout(int axis) { SetChildrenAlongAxis(axis, true); }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        public Corner startCorner = Corner.UpperLeft;
        public Axis startAxis = Axis.Horizontal;
        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing = Vector2.zero;
        public Constraint constraint = Constraint.Flexible;
        public int constraintCount = 2;

        // Columns and rows for the current width.
        private void Grid(int count, out int columns, out int rows)
        {
            if (constraint == Constraint.FixedColumnCount)
            {
                columns = Mathf.Max(1, constraintCount);
                rows = Mathf.Max(1, (count + columns - 1) / columns);
            }
            else if (constraint == Constraint.FixedRowCount)
            {
                rows = Mathf.Max(1, constraintCount);
                columns = Mathf.Max(1, (count + rows - 1) / rows);
            }
            else
            {
                float width = rectTransform.rect.width - padding.horizontal + spacing.x;
                columns = Mathf.Max(1, Mathf.FloorToInt(width / Mathf.Max(1f, cellSize.x + spacing.x) + 0.001f));
                rows = Mathf.Max(1, (count + columns - 1) / columns);
            }
        }

        internal override void CalculateLayoutInput(int axis)
        {
            int count = rectChildren.Count;
            Grid(count, out int columns, out int rows);
            if (axis == 0)
            {
                // For FixedRowCount, Unity sets both min and preferred columns to the child count
                // divided by the row count, rounded up; here that case falls to 1 column and the
                // square root.
                int minColumns = constraint == Constraint.FixedColumnCount ? columns : 1;
                int preferredColumns = constraint == Constraint.FixedColumnCount ? columns : Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(count)));
                SetLayoutInputForAxis(
                    padding.horizontal + (cellSize.x + spacing.x) * minColumns - spacing.x,
                    padding.horizontal + (cellSize.x + spacing.x) * preferredColumns - spacing.x, -1f, 0);
            }
            else
            {
                float h = padding.vertical + (cellSize.y + spacing.y) * rows - spacing.y;
                SetLayoutInputForAxis(h, h, -1f, 1);
            }
        }

        internal override void SetLayout(int axis)
        {
            var children = rectChildren;
            Grid(children.Count, out int columns, out int rows);
            if (startAxis == Axis.Vertical && constraint != Constraint.FixedColumnCount)
            {
                // Filled column by column.
                rows = constraint == Constraint.FixedRowCount ? rows : Mathf.Max(1, Mathf.FloorToInt((rectTransform.rect.height - padding.vertical + spacing.y) / Mathf.Max(1f, cellSize.y + spacing.y) + 0.001f));
                columns = Mathf.Max(1, (children.Count + rows - 1) / rows);
            }
            int usedColumns = Mathf.Min(columns, Mathf.Max(1, children.Count));
            int usedRows = Mathf.Min(rows, Mathf.Max(1, (children.Count + usedColumns - 1) / usedColumns));
            float start = axis == 0
                ? GetStartOffset(0, usedColumns * cellSize.x + (usedColumns - 1) * spacing.x)
                : GetStartOffset(1, usedRows * cellSize.y + (usedRows - 1) * spacing.y);
            for (int i = 0; i < children.Count; i++)
            {
                int column = startAxis == Axis.Horizontal ? i % columns : i / rows;
                int row = startAxis == Axis.Horizontal ? i / columns : i % rows;
                if ((int)startCorner % 2 == 1) column = usedColumns - 1 - column;
                if ((int)startCorner / 2 == 1) row = usedRows - 1 - row;
                if (axis == 0) SetChildAlongAxis(children[i], 0, start + (cellSize.x + spacing.x) * column, cellSize.x);
                else SetChildAlongAxis(children[i], 1, start + (cellSize.y + spacing.y) * row, cellSize.y);
            }
        }
    }
}
