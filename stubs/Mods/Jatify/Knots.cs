// Stand-in for the Jatify UI mod: its knot ornaments on box corners and divider ends.
using UnityEngine;
using UnityEngine.UI;

namespace Jatify.UI
{
    public static class Knots
    {
        /// <summary>
        /// A knot on each corner of a box: a size-pixel square in colour with a fill-coloured
        /// centre, under parent (the box's border when null).
        /// </summary>
        public static void Corners(Image line, Image fill, int size, Color colour, Transform parent)
        {
            Transform holder = parent != null ? parent : line.transform;
            foreach (Vector2 corner in new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) })
                Knot(holder, corner, size, colour, fill != null ? fill.color : colour);
        }

        /// <summary>Tints a divider line and puts a small knot on each of its ends.</summary>
        public static void Divider(Graphic line, bool vertical, Color colour)
        {
            line.color = colour;
            line.raycastTarget = false;
            Knot(line.transform, vertical ? new Vector2(0.5f, 0f) : new Vector2(0f, 0.5f), 5, colour, colour);
            Knot(line.transform, vertical ? new Vector2(0.5f, 1f) : new Vector2(1f, 0.5f), 5, colour, colour);
        }

        private static void Knot(Transform parent, Vector2 at, int size, Color colour, Color centre)
        {
            Image knot = Kit.Panel(parent, "Knot", colour, 0f);
            knot.raycastTarget = false;
            RectTransform rt = knot.rectTransform;
            rt.anchorMin = at;
            rt.anchorMax = at;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(size, size);
            if (size < 6) return;
            Image middle = Kit.Panel(knot.transform, "Centre", centre, 0f);
            middle.raycastTarget = false;
            Kit.Stretch(middle.rectTransform);
            middle.rectTransform.offsetMin = new Vector2(2f, 2f);
            middle.rectTransform.offsetMax = new Vector2(-2f, -2f);
        }
    }
}
