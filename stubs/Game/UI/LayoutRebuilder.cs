// Stand-in for Unity's LayoutRebuilder: runs the layout pass (fitters and groups, widths then heights) over a UI subtree.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        private static int lastFrame = -1;
        private static readonly HashSet<Transform> doneThisFrame = new HashSet<Transform>();

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Rebuild(layoutRoot);
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            Rebuild(TopRect(rect));
        }

        /// <summary>Lays out every active UI tree (what a canvas update does before drawing).</summary>
        public static void RebuildAll()
        {
            foreach (RectTransform root in UiProbe.Roots()) Rebuild(root);
        }

        /// <summary>Called by layout components each frame: their whole UI tree is laid out once per frame.</summary>
        internal static void RebuildOncePerFrame(Transform from)
        {
            if (Time.frameCount != lastFrame)
            {
                lastFrame = Time.frameCount;
                doneThisFrame.Clear();
            }
            RectTransform top = TopRect(from);
            if (top == null || !doneThisFrame.Add(top)) return;
            Rebuild(top);
        }

        private static RectTransform TopRect(Transform from)
        {
            RectTransform top = null;
            for (Transform t = from; t != null; t = t.parent)
                if (t is RectTransform rt) top = rt;
            return top;
        }

        // Widths first, top down, then heights, since a text's height follows its width.
        private static void Rebuild(RectTransform root)
        {
            SetLayout(root, 0);
            SetLayout(root, 1);
        }

        private static void SetLayout(RectTransform rect, int axis)
        {
            if (!rect.gameObject.activeInHierarchy) return;
            foreach (ContentSizeFitter fitter in rect.GetComponents<ContentSizeFitter>())
                if (fitter.enabled) fitter.SetLayout(axis);
            foreach (LayoutGroup group in rect.GetComponents<LayoutGroup>())
                if (group.enabled) group.SetLayout(axis);
            for (int i = 0; i < rect.childCount; i++)
            {
                RectTransform child = rect.GetChild(i) as RectTransform;
                if (child != null) SetLayout(child, axis);
            }
        }
    }
}
