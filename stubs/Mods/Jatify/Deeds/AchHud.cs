// Stand-in for the Jatify UI mod's deed tracker: a column at the screen's top left, shown in play, whose header folds it.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jatify.UI.Deeds
{
    public class AchHud : MonoBehaviour
    {
        /// <summary>Where the tracker column ends, in pixels down from the screen top; mods that stack cards under it move it down.</summary>
        public static float Bottom;

        /// <summary>The tracker: its header and its deed lines, hanging down from its top.</summary>
        public RectTransform _tracker;

        private GameObject list;

        /// <summary>The column over the whole screen, holding the tracker at (24, 22) from the top left.</summary>
        internal static AchHud Build(Transform root)
        {
            RectTransform column = Kit.Stretch(Kit.Holder(root, "jatify-deeds"));
            AchHud hud = column.gameObject.AddComponent<AchHud>();
            Theme theme = Plugin.Instance.ThemeData;

            hud._tracker = Kit.Holder(column, "Tracker");
            Kit.At(hud._tracker, 24f, 22f, 300f, 26f);

            Button header = Kit.Button(hud._tracker, "Header", "DEEDS", () => Cfg.TrackerCollapsed.Value = !Cfg.TrackerCollapsed.Value);
            Kit.At((RectTransform)header.transform, 0f, 0f, 300f, 26f);

            hud.list = Kit.Panel(hud._tracker, "Deeds", Theme.Colour(theme.raised), 10f).gameObject;
            Kit.At((RectTransform)hud.list.transform, 0f, 32f, 300f, 28f);
            TMP_Text empty = Kit.Label(hud.list.transform, "Empty", "No deeds tracked", Fonts.Medium, 12f, Theme.Colour(theme.dim));
            Kit.At(empty.rectTransform, 10f, 6f, 280f, 16f);
            return hud;
        }

        private void Update()
        {
            bool shown = Player.m_localPlayer != null && !InventoryGui.IsVisible() && !StoreGui.IsVisible();
            bool open = !Cfg.TrackerCollapsed.Value;
            if (_tracker.gameObject.activeSelf == shown && list.activeSelf == open) return;
            _tracker.gameObject.SetActive(shown);
            list.SetActive(open);
            // The column's own bottom; a mod's cards below it write theirs each frame.
            Bottom = shown ? 22f + (open ? 60f : 26f) : 0f;
        }
    }
}
