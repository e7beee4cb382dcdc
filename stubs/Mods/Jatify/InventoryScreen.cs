// Stand-in for the Jatify UI mod's inventory screen: "jatify-inventory" with its tab buttons ("Tabs") and the pages they show ("Pages"); other mods mount a tab and a page there.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jatify.UI
{
    internal static class InventoryScreen
    {
        private static GameObject screen;
        private static RectTransform pages;
        private static TMP_Text items;
        private static TMP_Text recipes;

        internal static void Build(Transform root)
        {
            Theme theme = Plugin.Instance.ThemeData;
            (Image line, Image fill) = Kit.Box(root, "jatify-inventory", Theme.Colour(theme.glass), Theme.Colour(theme.glassLine), theme.radius);
            screen = line.gameObject;
            line.rectTransform.sizeDelta = new Vector2(680f, 860f);
            Knots.Corners(line, fill, 12, Theme.Colour(theme.accent), null);

            // Tab buttons sit in a row along the top; a mounted tab joins the row.
            RectTransform tabs = Kit.Holder(screen.transform, "Tabs");
            Kit.At(tabs, 20f, 16f, 640f, 32f);
            HorizontalLayoutGroup row = tabs.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 6f;
            row.childControlWidth = false;
            row.childForceExpandWidth = false;

            // Tall enough for the tallest page a mod lays out (the Treasure page's foot ends at 774).
            pages = Kit.Holder(screen.transform, "Pages");
            Kit.At(pages, 20f, 60f, 640f, 780f);

            items = Page("items", "Items", tabs, theme);
            recipes = Page("crafting", "Crafting", tabs, theme);
            Show("items");
            screen.SetActive(false);
        }

        /// <summary>A page with one text, and its tab button "Name-tab".</summary>
        private static TMP_Text Page(string key, string name, RectTransform tabs, Theme theme)
        {
            RectTransform page = Kit.Stretch(Kit.Holder(pages, key));
            TMP_Text text = Kit.Label(page, "Text", "", Fonts.Medium, 14f, Theme.Colour(theme.text));
            Kit.At(text.rectTransform, 12f, 8f, 616f, 540f);
            Button tab = Kit.Button(tabs, name + "-tab", name, () => Show(key));
            tab.GetComponent<RectTransform>().sizeDelta = new Vector2(110f, 32f);
            return text;
        }

        /// <summary>Shows the page named key and hides the others, a mod's pages too.</summary>
        private static void Show(string key)
        {
            foreach (Transform page in pages) page.gameObject.SetActive(page.name == key);
        }

        internal static void Tick()
        {
            bool open = InventoryGui.IsVisible();
            if (screen.activeSelf != open) screen.SetActive(open);
            if (!open) return;
            Player player = Player.m_localPlayer;
            if (items.gameObject.activeInHierarchy && player != null)
            {
                var lines = new List<string>();
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    string name = Localization.instance.Localize(item.m_shared.m_name);
                    lines.Add(item.m_stack > 1 ? name + " x" + item.m_stack : name);
                }
                items.text = string.Join("\n", lines);
            }
            if (recipes.gameObject.activeInHierarchy && ObjectDB.instance != null)
            {
                var lines = new List<string>();
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                    if (recipe.m_enabled && recipe.m_item != null)
                        lines.Add(Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name));
                recipes.text = string.Join("\n", lines);
            }
        }
    }
}
