// Stand-in for Unity's LayoutUtility: the min, preferred and flexible size a rect asks for (LayoutElement first, then its layout group or text).
namespace UnityEngine.UI
{
    public static class LayoutUtility
    {
        private enum Kind { Min, Preferred, Flexible }

        public static float GetMinSize(RectTransform rect, int axis) { return axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect); }
        public static float GetPreferredSize(RectTransform rect, int axis) { return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect); }
        public static float GetFlexibleSize(RectTransform rect, int axis) { return axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect); }

        public static float GetMinWidth(RectTransform rect) { return Get(rect, 0, Kind.Min); }
        public static float GetMinHeight(RectTransform rect) { return Get(rect, 1, Kind.Min); }
        public static float GetPreferredWidth(RectTransform rect) { return Mathf.Max(Get(rect, 0, Kind.Min), Get(rect, 0, Kind.Preferred)); }
        public static float GetPreferredHeight(RectTransform rect) { return Mathf.Max(Get(rect, 1, Kind.Min), Get(rect, 1, Kind.Preferred)); }
        public static float GetFlexibleWidth(RectTransform rect) { return Get(rect, 0, Kind.Flexible); }
        public static float GetFlexibleHeight(RectTransform rect) { return Get(rect, 1, Kind.Flexible); }

        // A LayoutElement value that is set wins; otherwise the largest value the layout group or
        // graphics on the object give; otherwise 0.
        private static float Get(RectTransform rect, int axis, Kind kind)
        {
            if (rect == null) return 0f;
            LayoutElement element = rect.GetComponent<LayoutElement>();
            if (element != null && element.enabled)
            {
                float set = kind == Kind.Min ? (axis == 0 ? element.minWidth : element.minHeight)
                    : kind == Kind.Preferred ? (axis == 0 ? element.preferredWidth : element.preferredHeight)
                    : (axis == 0 ? element.flexibleWidth : element.flexibleHeight);
                if (set >= 0f) return set;
            }
            float best = -1f;
            LayoutGroup group = rect.GetComponent<LayoutGroup>();
            if (group != null && group.enabled)
            {
                // Recomputes the group's input on each query. Unity's LayoutUtility only reads the
                // values the last layout rebuild calculated.
                group.CalculateLayoutInput(axis);
                best = Mathf.Max(best, kind == Kind.Min ? (axis == 0 ? group.minWidth : group.minHeight)
                    : kind == Kind.Preferred ? (axis == 0 ? group.preferredWidth : group.preferredHeight)
                    : (axis == 0 ? group.flexibleWidth : group.flexibleHeight));
            }
            // Every enabled Graphic is asked here. Unity asks only components that implement
            // ILayoutElement, such as Image and Text.
            foreach (Graphic graphic in rect.GetComponents<Graphic>())
            {
                if (!graphic.enabled) continue;
                best = Mathf.Max(best, kind == Kind.Min ? (axis == 0 ? graphic.minWidth : graphic.minHeight)
                    : kind == Kind.Preferred ? (axis == 0 ? graphic.preferredWidth : graphic.preferredHeight)
                    : (axis == 0 ? graphic.flexibleWidth : graphic.flexibleHeight));
            }
            return Mathf.Max(0f, best);
        }
    }
}
