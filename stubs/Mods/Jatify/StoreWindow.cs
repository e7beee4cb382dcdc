// Stand-in for the Jatify UI mod's store window: "jatify-store/Window", shown with the trader's name while the game's store is open.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jatify.UI
{
    internal static class StoreWindow
    {
        private static RectTransform window;
        private static TMP_Text title;

        internal static void Build(Transform root)
        {
            RectTransform store = Kit.Stretch(Kit.Holder(root, "jatify-store"));
            Theme theme = Plugin.Instance.ThemeData;
            (Image line, Image fill) = Kit.Box(store, "Window", Theme.Colour(theme.glass), Theme.Colour(theme.glassLine), theme.radius);
            window = line.rectTransform;
            window.sizeDelta = new Vector2(560f, 640f);
            window.anchoredPosition = new Vector2(-320f, 0f);
            Knots.Corners(line, fill, 12, Theme.Colour(theme.accent), null);
            title = Kit.Label(window, "Title", "", Fonts.Norse, 22f, Theme.Colour(theme.text));
            Kit.At(title.rectTransform, 20f, 16f, 520f, 30f);
            window.gameObject.SetActive(false);
        }

        internal static void Tick()
        {
            bool open = StoreGui.IsVisible();
            if (window.gameObject.activeSelf != open) window.gameObject.SetActive(open);
            if (open) title.text = StoreGui.instance.m_title.text;
        }
    }
}
