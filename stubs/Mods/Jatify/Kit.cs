// Stand-in for the Jatify UI mod: its drawing kit (rounded boxes, labels, buttons, top-left placement).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Jatify.UI
{
    public static class Kit
    {
        private static readonly Dictionary<int, Sprite> rounded = new Dictionary<int, Sprite>();

        /// <summary>
        /// A rounded box: the outer image, named name and tinted line, is the border; its child
        /// "Fill", one pixel in from each edge, is tinted fill. Returns (border, fill).
        /// </summary>
        public static (Image, Image) Box(Transform parent, string name, Color fill, Color line, float radius)
        {
            Image outer = Panel(parent, name, line, radius);
            Image inner = Panel(outer.transform, "Fill", fill, radius - 1f);
            RectTransform rt = inner.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.one;
            rt.offsetMax = -Vector2.one;
            inner.raycastTarget = false;
            return (outer, inner);
        }

        /// <summary>A white sprite with corners of the given radius, sliced so it stretches; null for square.</summary>
        internal static Sprite Rounded(float radius)
        {
            int r = Mathf.RoundToInt(radius);
            if (r <= 0) return null;
            if (rounded.TryGetValue(r, out Sprite sprite) && sprite != null) return sprite;
            int size = r * 2 + 2;
            sprite = Sprite.Create(new Texture2D(size, size), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            sprite.name = "jatify-round-" + r;
            rounded[r] = sprite;
            return sprite;
        }

        internal static Image Panel(Transform parent, string name, Color colour, float radius)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.sprite = Rounded(radius);
            if (image.sprite != null) image.type = Image.Type.Sliced;
            image.color = colour;
            return image;
        }

        internal static TMP_Text Label(Transform parent, string name, string text, TMP_FontAsset font, float size, Color colour)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = size;
            label.color = colour;
            label.text = text;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>A pill button: a raised box with a centred label.</summary>
        internal static Button Button(Transform parent, string name, string text, UnityAction onClick)
        {
            (Image box, Image fill) = Box(parent, name, Theme.Colour(Plugin.Instance.ThemeData.raised),
                Theme.Colour(Plugin.Instance.ThemeData.line2), 8f);
            Button button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            button.onClick.AddListener(onClick);
            TMP_Text label = Label(box.transform, "Label", text, Fonts.Bold, 14f, Theme.Colour(Plugin.Instance.ThemeData.text));
            label.alignment = TextAlignmentOptions.Center;
            Stretch(label.rectTransform);
            return button;
        }

        /// <summary>Places rt by its top-left corner, y growing down from the parent's top.</summary>
        internal static void At(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        internal static RectTransform Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        internal static RectTransform Holder(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
    }
}
