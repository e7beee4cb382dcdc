// Stand-in for Jotunn's GUIManager: the mods' GUI layers in front of and behind the game's, input blocking, and UI builders in the game's look.
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager instance;
        private static GameObject front;
        private static GameObject back;
        private static int blockCount;

        public static GUIManager Instance
        {
            get => instance ??= new GUIManager();
            internal set
            {
                instance = value;
                blockCount = 0;
            }
        }

        /// <summary>A full-screen layer drawn over the game's GUI, for mods' windows; null until the game's GUI exists.</summary>
        public static GameObject CustomGUIFront => front != null ? front : front = MakeLayer("CustomGUIFront", true);

        /// <summary>A full-screen layer drawn under the game's GUI; null until the game's GUI exists.</summary>
        public static GameObject CustomGUIBack => back != null ? back : back = MakeLayer("CustomGUIBack", false);

        /// <summary>True while any window holds the game's input (the player and camera ignore keys and mouse).</summary>
        public static bool InputBlocked => blockCount > 0;

        /// <summary>Counted: each BlockInput(true) needs its own BlockInput(false).</summary>
        public static void BlockInput(bool block)
        {
            blockCount = block ? blockCount + 1 : Mathf.Max(0, blockCount - 1);
        }

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new Color(0.96f, 0.87f, 0.7f, 1f);
        public Color ValheimYellow { get; } = new Color(1f, 0.82f, 0.25f, 1f);

        public ColorBlock ValheimScrollbarHandleColorBlock { get; } = new ColorBlock
        {
            normalColor = new Color(0.77f, 0.6f, 0.38f, 1f),
            highlightedColor = new Color(1f, 0.75f, 0.45f, 1f),
            pressedColor = new Color(0.6f, 0.45f, 0.3f, 1f),
            selectedColor = new Color(1f, 0.75f, 0.45f, 1f),
            disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Font NorseBold { get; } = new Font { name = "Norsebold" };

        /// <summary>A wooden panel of the given size. The stand-in has no window dragging (no caller asks for it).</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform));
            var rect = Place(panel, parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>().color = new Color(0.36f, 0.25f, 0.16f, 0.95f);
            panel.AddComponent<CanvasGroup>();
            return panel;
        }

        /// <summary>A text of the given look; with addContentSizeFitter its rect grows to fit the text.</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (outline)
            {
                go.AddComponent<Outline>().effectColor = outlineColor;
            }
            if (addContentSizeFitter)
            {
                var fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        /// <summary>A button with a centred label.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = new GameObject(text, typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            image.color = new Color(0.55f, 0.42f, 0.3f, 1f);
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;

            var labelGo = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16,
                ValheimOrange, true, Color.black, 0f, 0f, false);
            var label = labelGo.GetComponent<Text>();
            label.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        /// <summary>
        /// A scroll view: a viewport (masked) holding the "Content" rect that rows go into, and the scrollbars asked
        /// for, each a sliding area of the given colour with a handle of the given size and colours.
        /// </summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar,
            float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor,
            float width, float height)
        {
            var root = new GameObject("Scroll View", typeof(RectTransform));
            Place(root, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            var scrollRect = root.AddComponent<ScrollRect>();
            scrollRect.horizontal = showHorizontalScrollbar;
            scrollRect.vertical = showVerticalScrollbar;

            var viewport = new GameObject("Viewport", typeof(RectTransform));
            var viewportRect = Place(viewport, root.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            // The viewport leaves room for the scrollbars on the right and at the bottom.
            viewportRect.offsetMax = new Vector2(showVerticalScrollbar ? -handleSize : 0f, 0f);
            viewportRect.offsetMin = new Vector2(0f, showHorizontalScrollbar ? handleSize : 0f);
            viewport.AddComponent<Image>().color = Color.white;
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            scrollRect.viewport = viewportRect;

            var content = new GameObject("Content", typeof(RectTransform));
            var contentRect = Place(content, viewport.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, 0f, height);
            contentRect.pivot = new Vector2(0.5f, 1f);
            scrollRect.content = contentRect;

            if (showVerticalScrollbar)
            {
                scrollRect.verticalScrollbar = MakeScrollbar(root.transform, true, handleSize, handleDistanceToBorder,
                    handleColors, slidingAreaBackgroundColor);
            }
            if (showHorizontalScrollbar)
            {
                scrollRect.horizontalScrollbar = MakeScrollbar(root.transform, false, handleSize, handleDistanceToBorder,
                    handleColors, slidingAreaBackgroundColor);
            }
            return root;
        }

        private static Scrollbar MakeScrollbar(Transform parent, bool vertical, float size, float handleWidth,
            ColorBlock handleColors, Color background)
        {
            var go = new GameObject(vertical ? "Scrollbar Vertical" : "Scrollbar Horizontal", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = vertical ? new Vector2(1f, 0f) : Vector2.zero;
            rect.anchorMax = vertical ? Vector2.one : new Vector2(1f, 0f);
            rect.pivot = vertical ? new Vector2(1f, 0.5f) : new Vector2(0.5f, 0f);
            rect.sizeDelta = vertical ? new Vector2(size, 0f) : new Vector2(0f, size);
            go.AddComponent<Image>().color = background;

            var area = new GameObject("Sliding Area", typeof(RectTransform));
            Place(area, go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);

            // The handle runs along the bar, handleWidth wide and centred across it (as the callers read the value).
            var handle = new GameObject("Handle", typeof(RectTransform));
            var handleRect = Place(handle, area.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            handleRect.sizeDelta = vertical ? new Vector2(handleWidth - size, 0f) : new Vector2(0f, handleWidth - size);
            var handleImage = handle.AddComponent<Image>();

            var scrollbar = go.GetOrAddComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            scrollbar.colors = handleColors;
            scrollbar.direction = vertical ? Scrollbar.Direction.BottomToTop : Scrollbar.Direction.LeftToRight;
            return scrollbar;
        }

        // Parents the object's rect and sets its anchors, position and size.
        private static RectTransform Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        // A full-screen canvas under the game's GUI root: the front one drawn last, the back one first.
        private static GameObject MakeLayer(string name, bool inFront)
        {
            if (GameGui.m_root == null) return null;
            var layer = new GameObject(name, typeof(RectTransform));
            GameGui.Stretch(layer, GameGui.m_root.transform);
            if (inFront) layer.transform.SetAsLastSibling();
            else layer.transform.SetAsFirstSibling();
            layer.AddComponent<Canvas>();
            layer.AddComponent<GraphicRaycaster>();
            return layer;
        }
    }
}
