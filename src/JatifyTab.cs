/*
 * The base of a page that this mod adds to Jatify's inventory screen, and the small kit of
 * drawing helpers that the page and the quest tracker share. Jatify is reached by name only:
 * its root object through JatifyCompat, its inventory screen by path under that root, and its
 * Kit and Fonts through AccessTools. A name that is missing turns the feature off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TreasureMaps
{
	internal abstract class JatifyTab
	{
		/// <summary>
		/// Jatify's inventory screen under its root: a row of tab buttons and the pages they show.
		/// </summary>
		private const string TabsPath = "jatify-inventory/Tabs";
		private const string PagesPath = "jatify-inventory/Pages";

		internal static readonly Color Accent = new Color(0.13f, 0.84f, 0.49f, 1f);
		internal static readonly Color Gold = new Color(0.95f, 0.76f, 0.30f, 1f);
		internal static readonly Color Dim = new Color(0.70f, 0.70f, 0.73f, 1f);

		private const float RowHeight = 34f;
		private const float PageWidth = 640f;

		private static bool tried;
		private static MethodInfo box;
		private static FieldInfo fontMedium, fontBold, fontMono;
		private static readonly Dictionary<int, Sprite> rounded = new Dictionary<int, Sprite>();
		private static Sprite circle;

		private RectTransform page;
		private bool warned;

		protected abstract string TabName { get; }
		protected abstract string PageKey { get; }
		protected abstract string Label { get; }
		protected abstract string IconName { get; }
		protected abstract void Log(string message);
		protected abstract void BuildPage(RectTransform page);
		protected abstract void RefreshPage(bool force);

		/// <summary>
		/// Finds the page in Jatify's inventory screen, or mounts the tab and builds the page when
		/// Jatify has (re)built that screen, then refreshes it.
		/// </summary>
		internal void Tick(InventoryGui gui)
		{
			if (!Ready(Log)) return;
			Transform root = JatifyCompat.Host();
			Transform tabs = root.Find(TabsPath);
			Transform pages = root.Find(PagesPath);
			if (tabs == null || pages == null)
			{
				if (!warned) Log("Jatify's inventory screen was not found; the " + PageKey + " page is off.");
				warned = true;
				return;
			}
			if (page == null || page.parent != pages)
			{
				page = Mount(tabs, pages);
				BuildPage(page);
			}
			if (page.gameObject.activeInHierarchy) RefreshPage(false);
		}

		private RectTransform Mount(Transform tabs, Transform pages)
		{
			var pageGO = new GameObject(PageKey, typeof(RectTransform));
			pageGO.transform.SetParent(pages, false);
			var rt = (RectTransform)pageGO.transform;
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.offsetMin = Vector2.zero;
			rt.offsetMax = Vector2.zero;
			pageGO.SetActive(false);

			Transform old = tabs.Find(TabName);
			if (old != null) UnityEngine.Object.Destroy(old.gameObject);
			var tab = Box(tabs, TabName, new Color(0.17f, 0.17f, 0.20f, 0.9f), Accent, 6f, out _);
			var button = tab.gameObject.AddComponent<Button>();
			button.targetGraphic = tab;
			// A small icon at the tab's left edge, the label in the rest, centred on the tab's height.
			var label = Text(tab.transform, "Label", Label, Medium(), 13f, Color.white);
			label.alignment = TextAlignmentOptions.Left;
			At(label.rectTransform, 28f, 0f, 66f, 32f);
			var icon = Img((RectTransform)tab.transform, "Icon", null, Color.white);
			icon.name = IconName;
			At(icon.rectTransform, 6f, 8f, 16f, 16f);
			// The tab shows this page and hides Jatify's other pages.
			button.onClick.AddListener(() =>
			{
				foreach (Transform other in pages) other.gameObject.SetActive(other == rt);
				RefreshPage(true);
			});
			return rt;
		}

		/// <summary>
		/// True once Jatify's root is built; a missing Kit only leaves boxes plain.
		/// </summary>
		internal static bool Ready(Action<string> log)
		{
			if (!JatifyCompat.Loaded) return false;
			if (!tried)
			{
				tried = true;
				Type kit = JatifyCompat.JatifyType("Jatify.UI.Kit");
				Type fonts = JatifyCompat.JatifyType("Jatify.UI.Fonts");
				box = kit != null ? AccessTools.Method(kit, "Box",
					new[] { typeof(Transform), typeof(string), typeof(Color), typeof(Color), typeof(float) }) : null;
				if (fonts != null)
				{
					fontMedium = AccessTools.Field(fonts, "Medium");
					fontBold = AccessTools.Field(fonts, "Bold");
					fontMono = AccessTools.Field(fonts, "Mono");
				}
				if (box == null) log("Jatify UI's Kit was not found; boxes are drawn plain.");
			}
			return JatifyCompat.Host() != null;
		}

		/// <summary>
		/// Places rt by its top-left corner, with y growing downward from the parent's top.
		/// </summary>
		internal static void At(RectTransform rt, float x, float y, float w, float h)
		{
			rt.anchorMin = Anchor.TopLeft;
			rt.anchorMax = Anchor.TopLeft;
			rt.pivot = Anchor.TopLeft;
			rt.anchoredPosition = new Vector2(x, -y);
			rt.sizeDelta = new Vector2(w, h);
		}

		internal static TMP_Text Text(Transform parent, string name, string text, TMP_FontAsset font, float size, Color colour)
		{
			var go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			var label = go.AddComponent<TextMeshProUGUI>();
			if (font != null) label.font = font;
			label.fontSize = size;
			label.color = colour;
			label.text = text;
			label.raycastTarget = false;
			return label;
		}

		private static TMP_FontAsset Font(FieldInfo field) { return field != null ? field.GetValue(null) as TMP_FontAsset : null; }
		internal static TMP_FontAsset Mono() { return Font(fontMono) ?? Medium(); }
		internal static TMP_FontAsset Bold() { return Font(fontBold); }
		internal static TMP_FontAsset Medium() { return Font(fontMedium); }

		/// <summary>
		/// A rounded box from Jatify's Kit: returns the outer (line) image and gives the fill as
		/// other. Without the Kit, one plain image stands for both.
		/// </summary>
		internal static Image Box(Transform parent, string name, Color fill, Color line, float radius, out Image other)
		{
			object created = box != null ? box.Invoke(null, new object[] { parent, name, fill, line, radius }) : null;
			Image outer = created != null ? AccessTools.Field(created.GetType(), "Item1")?.GetValue(created) as Image : null;
			other = created != null ? AccessTools.Field(created.GetType(), "Item2")?.GetValue(created) as Image : null;
			if (outer != null) return outer;
			outer = Img((RectTransform)parent, name, RoundedSprite((int)radius), fill);
			other = outer;
			return outer;
		}

		internal static Image PanelImage(RectTransform parent, string name, Color colour, float radius)
		{
			return Img(parent, name, RoundedSprite((int)radius), colour);
		}

		internal static Image Img(RectTransform parent, string name, Sprite sprite, Color colour)
		{
			var go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			var image = go.AddComponent<Image>();
			image.sprite = sprite;
			image.color = colour;
			image.raycastTarget = false;
			if (sprite != null) image.type = Image.Type.Sliced;
			return image;
		}

		/// <summary>
		/// A white square with rounded corners of the given radius, made once per radius.
		/// </summary>
		internal static Sprite RoundedSprite(int radius)
		{
			if (radius <= 0) return null;
			Sprite sprite;
			if (rounded.TryGetValue(radius, out sprite) && sprite != null) return sprite;
			int size = radius * 2 + 2;
			var tex = new Texture2D(size, size);
			sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
			rounded[radius] = sprite;
			return sprite;
		}

		internal static Sprite CircleSprite()
		{
			if (circle == null)
			{
				var tex = new Texture2D(16, 16);
				circle = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
			}
			return circle;
		}

		private static Sprite Icon(GameObject prefab)
		{
			var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
			var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
			return icons != null && icons.Length > 0 ? icons[0] : null;
		}

		internal static Sprite ItemIcon(string prefab)
		{
			return ObjectDB.instance != null ? Icon(ObjectDB.instance.GetItemPrefab(prefab)) : null;
		}

		internal static Sprite PieceIcon(string prefab)
		{
			var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
			var piece = go != null ? go.GetComponent<Piece>() : null;
			return piece != null ? piece.m_icon : null;
		}

		/// <summary>
		/// The icon of the creature's trophy: the first of its drops that is a trophy item.
		/// </summary>
		internal static Sprite TrophyIcon(GameObject prefab)
		{
			var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
			if (drop == null) return null;
			foreach (var d in drop.m_drops)
			{
				var item = d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
				if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return Icon(d.m_prefab);
			}
			return null;
		}

		// The page's fixed parts, in the page's own top-left coordinates.

		protected static TMP_Text Title(RectTransform page, string title)
		{
			At(Text(page, "Title", title, Bold(), 22f, Color.white).rectTransform, 12f, 8f, 400f, 30f);
			var count = Text(page, "Count", "", Mono(), 13f, Dim);
			count.alignment = TextAlignmentOptions.Right;
			At(count.rectTransform, PageWidth - 212f, 14f, 200f, 20f);
			return count;
		}

		protected static TMP_Text[] StatCards(RectTransform page, string[] labels, float top)
		{
			var values = new TMP_Text[labels.Length];
			float width = (PageWidth - 24f - 8f * (labels.Length - 1)) / labels.Length;
			for (int i = 0; i < labels.Length; i++)
			{
				var card = PanelImage(page, "Stat" + i, new Color(0.17f, 0.17f, 0.20f, 0.9f), 8f);
				At(card.rectTransform, 12f + i * (width + 8f), top, width, 70f);
				values[i] = Text(card.transform, "Value", "0", Bold(), 22f, Accent);
				At(values[i].rectTransform, 10f, 8f, width - 20f, 30f);
				At(Text(card.transform, "Label", labels[i], Medium(), 11f, Dim).rectTransform, 10f, 42f, width - 20f, 20f);
			}
			return values;
		}

		protected static void Header(RectTransform page, string text, float left, float width, float top, TextAlignmentOptions align)
		{
			var header = Text(page, "Header", text.ToUpperInvariant(), Mono(), 11f, Dim);
			header.alignment = align;
			At(header.rectTransform, left, top, width, 18f);
		}

		protected static void Line(RectTransform page, float y, bool upper)
		{
			At(Img(page, upper ? "LineTop" : "LineBottom", null, new Color(1f, 1f, 1f, 0.12f)).rectTransform, 12f, y, PageWidth - 24f, 1f);
		}

		/// <summary>
		/// A clipped, scrolling area; the returned content is sized by the caller.
		/// </summary>
		protected static RectTransform List(RectTransform page, float top, float height)
		{
			var view = Img(page, "List", null, new Color(0f, 0f, 0f, 0f));
			At(view.rectTransform, 0f, top, PageWidth, height);
			view.gameObject.AddComponent<RectMask2D>();
			var content = new GameObject("Content", typeof(RectTransform));
			content.transform.SetParent(view.transform, false);
			var rt = (RectTransform)content.transform;
			At(rt, 0f, 0f, PageWidth, 0f);
			var scroll = view.gameObject.AddComponent<ScrollRect>();
			scroll.content = rt;
			scroll.viewport = view.rectTransform;
			scroll.horizontal = false;
			return rt;
		}

		protected static void Foot(RectTransform page, string text, float top)
		{
			At(Text(page, "Foot", text, Medium(), 11f, Dim).rectTransform, 12f, top, PageWidth - 24f, 18f);
		}

		protected static void ClearList(RectTransform list)
		{
			for (int i = list.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(list.GetChild(i).gameObject);
		}

		protected static float Section(RectTransform list, string title, float y)
		{
			At(Text(list, "Section", title, Bold(), 14f, Gold).rectTransform, 12f, y + 6f, PageWidth - 24f, 20f);
			return y + 30f;
		}

		protected static float Empty(RectTransform list, string text, float y)
		{
			At(Text(list, "Empty", text, Medium(), 12f, Dim).rectTransform, 24f, y, PageWidth - 36f, 20f);
			return y + 24f;
		}

		protected static float Row(RectTransform list, float y, Sprite icon, string name, string sub, string status,
			Color statusColour, string owner, bool tracked, UnityAction onToggle)
		{
			var row = PanelImage(list, "Row", new Color(0.17f, 0.17f, 0.20f, 0.6f), 6f);
			var rt = row.rectTransform;
			At(rt, 6f, y, PageWidth - 12f, RowHeight - 4f);
			if (icon != null) At(Img(rt, "Icon", icon, Color.white).rectTransform, 6f, 4f, 22f, 22f);
			At(Text(rt, "Name", name, Bold(), 13f, Color.white).rectTransform, 34f, 2f, 220f, 16f);
			At(Text(rt, "Sub", sub, Medium(), 10f, Dim).rectTransform, 34f, 16f, 220f, 14f);
			At(Text(rt, "Status", status, Medium(), 12f, statusColour).rectTransform, 284f, 6f, 190f, 18f);
			var who = Text(rt, "Owner", owner, Medium(), 12f, Dim);
			who.alignment = TextAlignmentOptions.Right;
			At(who.rectTransform, 440f, 6f, 130f, 18f);

			var toggle = Box(rt, "Follow", tracked ? Accent : new Color(0f, 0f, 0f, 0.3f), Accent, 4f, out _);
			At(toggle.rectTransform, PageWidth - 50f, 5f, 30f, 20f);
			Text(toggle.transform, "Label", tracked ? "[x]" : "[ ]", Mono(), 11f, Color.white);
			toggle.raycastTarget = true;
			toggle.gameObject.AddComponent<Button>().onClick.AddListener(onToggle);
			return y + RowHeight;
		}
	}
}
