/*
 * Draws the followed quests as a column of cards beside Jatify's deed tracker, in Jatify's style.
 * A subclass supplies the group name, the title, a log sink and Collect, which returns the card
 * contents. Tick is called repeatedly: it finds Jatify's tracker by reflection, shares one
 * container with any other subclass, collects at most once a second, and redraws only when a key
 * string built from the content changes. It then moves the container below Jatify's column and
 * writes the new bottom edge back. Any exception turns this instance off for good, and Refresh
 * makes the next Tick collect at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TreasureMaps
{
	/// <summary>
	/// One card's content as Collect returns it. Render builds its change key from Key, Name, Right
	/// and Lines, so a change to Icon or RightColour alone does not redraw.
	/// </summary>
	internal sealed class TrackedQuest
	{
		internal string Key;
		internal Sprite Icon;
		internal string Name;
		internal string Right;
		internal Color RightColour;
		/// <summary>
		/// Only the first three lines are drawn or counted toward the card's height.
		/// </summary>
		internal readonly List<string> Lines = new List<string>();
	}

	/// <summary>
	/// The in-world tracker pulled into Jatify's skin and set into its quest stack.
	/// One card per followed quest, in Jatify's chrome, with its own collapse.
	/// Where the mod is absent this never runs and ours stays as it is.
	/// </summary>
	internal abstract class JatifyQuestHud
	{
		private const string ContainerName = "Drabevex-QuestTracker";
		private const float CardWidth = 300f;
		private const float Gap = 10f;
		private const float TolerancePixels = 0.01f;
		private const float CollectSeconds = 1f;

		// Jatify's deed tracker anchors at (24, -22) with an empty list a header's height
		// and a 16px badge pad inside its own border, so it sits at a 22 offset and its
		// edge at 24.
		private const float ScreenLeft = 24f;
		private const float ScreenTop = 22f;

		// Sizes lifted from Jatify's deed header.
		private const float HeaderHeight = 26f;
		private const float TitleFontSize = 11f;
		private const float TitleSpacing = 12f;
		private const float TitleLeft = 4f;
		private const float TitleWidth = 200f;
		private const float BadgeGap = 8f;
		private const float BadgeRadius = 5f;
		private const float BadgeTop = 5f;
		private const float BadgeWidth = 22f;
		private const float BadgeHeight = 16f;
		private const float BadgeFontSize = 10f;
		private const float FirstCardTop = 32f;
		private const float CardGap = 6f;
		private const int MostLinesPerCard = 3;
		private const float CardHeaderHeight = 36f;
		private const float CardLineHeight = 16f;
		private const float CardBottomPadding = 6f;
		private const float CardRadius = 10f;
		private const int CardClipRadius = 10;
		private const float EdgeWidth = 4f;
		private const float CardIconLeft = 10f;
		private const float CardIconTop = 8f;
		private const float CardIconSize = 22f;
		private const float CardNameSize = 13.5f;
		private const float CardTextLeft = 40f;
		private const float CardNameWidth = 170f;
		private const float CardRowHeight = 22f;
		private const float ProgressSize = 11f;
		private const float ProgressLeft = 200f;
		private const float ProgressWidth = 90f;
		private const float BulletOffset = 5f;
		private const float BulletSize = 5f;
		private const float LineFontSize = 12f;
		private const float LineTextLeft = 52f;
		private const float LineTextWidth = 238f;

		/// <summary>
		/// Static, so Init's lookups run once for every subclass together. A lookup that found
		/// nothing stays null for the whole session.
		/// </summary>
		private static bool tried;
		private static PropertyInfo rootAch;
		private static FieldInfo achTracker;
		private static FieldInfo achBottom;
		private static FieldInfo cfgCollapsed;

		/// <summary>
		/// This instance's own child of the shared container. It is rebuilt whenever it is missing
		/// or its parent is no longer the current container.
		/// </summary>
		private RectTransform group;
		private List<TrackedQuest> current = new List<TrackedQuest>();
		/// <summary>
		/// The key of the last drawn content. BuildGroup clears it so a new group is always drawn.
		/// </summary>
		private string shownKey;
		/// <summary>
		/// Unscaled time of the next Collect. Zero means a collect is due now.
		/// </summary>
		private float nextCollect;
		/// <summary>
		/// Set only by the catch in Tick and never cleared here, so a failure stops every later
		/// Tick.
		/// </summary>
		private bool failed;

		protected abstract string GroupName { get; }
		protected abstract string Title { get; }
		protected abstract void Log(string message);
		protected abstract List<TrackedQuest> Collect();

		/// <summary>
		/// Resolves Jatify's types by name. A missing type or member leaves its handle null instead
		/// of throwing.
		/// </summary>
		private static void Init()
		{
			if (tried) return;
			tried = true;
			var root = AccessTools.TypeByName("Jatify.UI.Root");
			var hud = AccessTools.TypeByName("Jatify.UI.Deeds.AchHud");
			var cfg = AccessTools.TypeByName("Jatify.UI.Cfg");
			rootAch = root != null ? AccessTools.Property(root, "Ach") : null;
			achTracker = hud != null ? AccessTools.Field(hud, "_tracker") : null;
			achBottom = hud != null ? AccessTools.Field(hud, "Bottom") : null;
			cfgCollapsed = cfg != null ? AccessTools.Field(cfg, "TrackerCollapsed") : null;
		}

		/// <summary>
		/// Zero lets the next Tick collect at once instead of waiting up to a second.
		/// </summary>
		internal void Refresh()
		{
			nextCollect = 0f;
		}

		internal void Tick()
		{
			if (failed) return;
			try
			{
				Init();
				// The root property and the tracker field are required. The collapse and bottom
				// handles are optional and checked where they are used.
				if (!JatifyTab.Ready(Log) || rootAch == null || achTracker == null) return;
				// Ach is read as a static property, so no target object is passed.
				var ach = rootAch.GetValue(null, null);
				var tracker = ach != null ? achTracker.GetValue(ach) as RectTransform : null;
				if (tracker == null || tracker.parent == null) return;

				var container = Container(tracker.parent);

				// The cards hide while there is no local player or while the inventory or store is
				// open. Collect is skipped then, and current keeps the last list.
				bool wanted = Player.m_localPlayer != null
					&& !InventoryGui.IsVisible()
					&& !StoreGui.IsVisible();

				// For example, a tick at 10.3 s with nextCollect at 10.0 collects and sets 11.3.
				// Ticks before 11.3 reuse the same list.
				if (wanted && Time.unscaledTime >= nextCollect)
				{
					nextCollect = Time.unscaledTime + CollectSeconds;
					current = Collect() ?? new List<TrackedQuest>();
				}
				// An empty list hides the group, but it is still built and placed.
				wanted &= current.Count > 0;

				// The parent differs when Container has made a new container, for instance after
				// Jatify rebuilt its tracker's parent.
				if (group == null || group.parent != container) BuildGroup(container);
				if (group.gameObject.activeSelf != wanted) group.gameObject.SetActive(wanted);
				if (wanted) Render(Collapsed());

				// Place runs even while hidden, so the other cards in the container close the gap.
				Place(tracker, container);
			}
			catch (Exception ex)
			{
				// The full exception, stack trace included, goes to the log once.
				failed = true;
				Log("The quest tracker failed and is turned off: " + ex);
			}
		}

		private static bool Collapsed()
		{
			// The flag lives in Jatify's own config. Without it the cards always show expanded.
			var entry = cfgCollapsed != null ? cfgCollapsed.GetValue(null) as ConfigEntry<bool> : null;
			return entry != null && entry.Value;
		}

		private static void ToggleCollapsed()
		{
			var entry = cfgCollapsed != null ? cfgCollapsed.GetValue(null) as ConfigEntry<bool> : null;
			// Without the entry, clicking the header changes nothing.
			if (entry != null) entry.Value = !entry.Value;
		}

		// The stack is sorted by name, so the group takes a name that puts it above
		// Jatify's own card and leaves the deed tracker where it is.
		private static RectTransform Container(Transform parent)
		{
			// Finding the container by name lets every subclass, and later ticks, share one
			// container.
			var existing = parent.Find(ContainerName);
			if (existing != null) return (RectTransform)existing;

			// A new container is anchored top-left at the screen offset with zero height. Place
			// sets its final position.
			var go = new GameObject(ContainerName, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			var rt = (RectTransform)go.transform;
			rt.anchorMin = Anchor.TopLeft;
			rt.anchorMax = Anchor.TopLeft;
			rt.pivot = Anchor.TopLeft;
			rt.anchoredPosition = new Vector2(ScreenLeft, -ScreenTop);
			rt.sizeDelta = new Vector2(CardWidth, 0);
			return rt;
		}

		private void BuildGroup(RectTransform container)
		{
			// The old group may still exist under an earlier container.
			if (group != null) UnityEngine.Object.Destroy(group.gameObject);
			shownKey = null;

			// GroupName is the name the sibling sort below orders by.
			var go = new GameObject(GroupName, typeof(RectTransform));
			go.transform.SetParent(container, false);
			group = (RectTransform)go.transform;
			JatifyTab.At(group, 0f, 0f, CardWidth, HeaderHeight);

			// Jatify lays children out by sibling order, the slots now vacant, so set the
			// order to the stack's own sort, the name, and the next mod's card comes out
			// in the right place too.
			var children = new List<Transform>();
			// Example: children named "B" and "A" sort to [A, B], so A is given index 0 and B
			// index 1. The children are listed first, as moving one reorders the container.
			foreach (Transform child in container) children.Add(child);
			children.Sort((a, b) => StringComparer.Ordinal.Compare(a.name, b.name));
			for (int i = 0; i < children.Count; i++) children[i].SetSiblingIndex(i);
		}

		private void Render(bool collapsed)
		{
			// The "c" or "o" prefix makes a collapse toggle redraw even when no quest changed. For
			// example, collapsed with one quest of Key "a", Name "N", Right "2/5" and line "x",
			// the key is "c|a:N:2/5:x".
			var key = new System.Text.StringBuilder(collapsed ? "c" : "o");
			foreach (var quest in current)
			{
				key.Append('|').Append(quest.Key).Append(':').Append(quest.Name).Append(':').Append(quest.Right);
				foreach (var line in quest.Lines) key.Append(':').Append(line);
			}
			if (key.ToString() == shownKey) return;
			shownKey = key.ToString();

			// Every child is destroyed, so each redraw builds the header and cards from scratch.
			for (int i = group.childCount - 1; i >= 0; i--)
				UnityEngine.Object.Destroy(group.GetChild(i).gameObject);

			// The header's clear Image is a raycast target, so the Button takes clicks across the
			// whole header width.
			var headerGO = new GameObject("Header", typeof(RectTransform), typeof(Image), typeof(Button));
			headerGO.transform.SetParent(group, false);
			var header = (RectTransform)headerGO.transform;
			JatifyTab.At(header, 0f, 0f, CardWidth, HeaderHeight);
			Image bg = headerGO.GetComponent<Image>();
			bg.color = Color.clear;
			bg.raycastTarget = true;
			headerGO.GetComponent<Button>().onClick.AddListener(new UnityAction(ToggleCollapsed));

			TMP_Text title = JatifyTab.Text(headerGO.transform, "Title", Title, JatifyTab.Mono(), TitleFontSize, Color.white);
			title.characterSpacing = TitleSpacing;
			title.alignment = TextAlignmentOptions.Left;
			title.textWrappingMode = TextWrappingModes.NoWrap;
			JatifyTab.At(title.rectTransform, TitleLeft, 0f, TitleWidth, HeaderHeight);

			// The badge follows the title's measured width. A title 120 wide puts it at 4 + 120 +
			// 8 = 132.
			float x = TitleLeft + title.GetPreferredValues(Title).x + BadgeGap;
			Image badge = JatifyTab.Box(headerGO.transform, "Count", JatifyTab.Accent, JatifyTab.Accent, BadgeRadius, out _);
			JatifyTab.At(badge.rectTransform, x, BadgeTop, BadgeWidth, BadgeHeight);

			TMP_Text count = JatifyTab.Text(badge.rectTransform, "N", current.Count.ToString(), JatifyTab.Mono(), BadgeFontSize, Palette.DarkInk);
			count.alignment = TextAlignmentOptions.Center;
			count.rectTransform.anchorMin = Vector2.zero;
			count.rectTransform.anchorMax = Vector2.one;
			count.rectTransform.offsetMin = Vector2.zero;
			count.rectTransform.offsetMax = Vector2.zero;

			// Cards start at 32, below the 26-high header plus a 6 gap. Each card adds its height
			// and 6 more. For example, cards with 0 and 2 lines end at 32+36+6 = 74, then 74+74+6
			// = 154. Collapsed, the group is only the header's 26.
			float y = FirstCardTop;
			if (!collapsed)
				foreach (var quest in current) y = Card(quest, y) + CardGap;
			else
				y = HeaderHeight;

			// Place reads this height to stack the container's children.
			group.sizeDelta = new Vector2(CardWidth, y);
		}

		private float Card(TrackedQuest quest, float y)
		{
			// The height covers at most three lines. Five lines give 36 + 48 + 6 = 90, and no
			// lines give 36 with no bottom pad.
			int lines = Mathf.Min(quest.Lines.Count, MostLinesPerCard);
			float height = CardHeaderHeight + lines * CardLineHeight + (lines > 0 ? CardBottomPadding : 0f);

			var cardImage = JatifyTab.PanelImage(group, "Card", Palette.TrackerCard, CardRadius);
			var card = cardImage.rectTransform;
			JatifyTab.At(card, 0f, y, CardWidth, height);
			// The card does not take raycasts, so clicks fall through it.
			cardImage.raycastTarget = false;

			// The accent strip is masked by the rounded sprite, so its 4px bar follows the card's
			// corners. Without the sprite there is no strip.
			Sprite roundCorners = JatifyTab.RoundedSprite(CardClipRadius);
			if (roundCorners != null)
			{
				Image clip = JatifyTab.Img(card, "EdgeClip", roundCorners, Color.white);
				clip.type = Image.Type.Sliced;
				clip.rectTransform.anchorMin = Vector2.zero;
				clip.rectTransform.anchorMax = Vector2.one;
				clip.rectTransform.offsetMin = Vector2.zero;
				clip.rectTransform.offsetMax = Vector2.zero;
				clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
				Image edge = JatifyTab.Img(clip.rectTransform, "Edge", null, JatifyTab.Accent);
				JatifyTab.At(edge.rectTransform, 0f, 0f, EdgeWidth, height);
			}

			if (quest.Icon != null)
			{
				Image img = JatifyTab.Img(card, "Icon", quest.Icon, Color.white);
				img.preserveAspect = true;
				JatifyTab.At(img.rectTransform, CardIconLeft, CardIconTop, CardIconSize, CardIconSize);
			}

			TMP_Text name = JatifyTab.Text(card, "Name", quest.Name, JatifyTab.Bold(), CardNameSize, Color.white);
			name.alignment = TextAlignmentOptions.Left;
			name.overflowMode = TextOverflowModes.Ellipsis;
			name.textWrappingMode = TextWrappingModes.NoWrap;
			JatifyTab.At(name.rectTransform, CardTextLeft, 8f, CardNameWidth, CardRowHeight);

			// A null Right shows as empty text.
			TMP_Text right = JatifyTab.Text(card, "Progress", quest.Right ?? "", JatifyTab.Mono(), ProgressSize, quest.RightColour);
			right.alignment = TextAlignmentOptions.Right;
			right.textWrappingMode = TextWrappingModes.NoWrap;
			JatifyTab.At(right.rectTransform, ProgressLeft, 8f, ProgressWidth, CardRowHeight);

			Sprite round = JatifyTab.CircleSprite();
			// Rows start under the 36-high card header, 16 apart, with each dot 5 px down its row.
			float rowY = CardHeaderHeight;
			for (int i = 0; i < lines; i++)
			{
				Image dot = JatifyTab.Img(card, "Dot", round, Palette.Bullet);
				JatifyTab.At(dot.rectTransform, 40f, rowY + BulletOffset, BulletSize, BulletSize);
				TMP_Text text = JatifyTab.Text(card, "Line", quest.Lines[i], JatifyTab.Medium(), LineFontSize, Palette.TrackerLine);
				text.overflowMode = TextOverflowModes.Ellipsis;
				text.textWrappingMode = TextWrappingModes.NoWrap;
				JatifyTab.At(text.rectTransform, LineTextLeft, rowY, LineTextWidth, CardLineHeight);
				rowY += CardLineHeight;
			}

			return y + height;
		}

		// Jatify stacks its cards from the top of its column, so this one yields to them
		// rather than jostling their positions.
		private static void Place(RectTransform tracker, RectTransform container)
		{
			// This is the depth of Jatify's tracker, measured down from the screen top. It stays
			// zero while the tracker is inactive.
			float jatifyColumn = 0f;
			if (tracker.gameObject.activeSelf)
			{
				float bottom = 0f;
				// Children hang down from the tracker's top, so each bottom is -y plus height. A
				// child at y -40 that is 30 high ends at 70.
				foreach (Transform child in tracker)
				{
					var rt = child as RectTransform;
					if (rt == null || !child.gameObject.activeSelf) continue;
					bottom = Mathf.Max(bottom, -rt.anchoredPosition.y + rt.sizeDelta.y);
				}
				jatifyColumn = ScreenTop + bottom;
			}
			// Example: a bottom of 70 gives a column of 92, so our cards start at 102. With
			// Jatify's tracker hidden they start at the 22 offset.
			float top = jatifyColumn > 0f ? jatifyColumn + Gap : ScreenTop;

			// Active children are stacked with 10 between them. A child is moved only when it is
			// off by more than 0.01. Heights 154 and 80 put the second at -164, and y ends at 244.
			float y = 0f;
			bool any = false;
			foreach (Transform child in container)
			{
				var rt = child as RectTransform;
				if (rt == null || !child.gameObject.activeSelf) continue;
				if (any) y += Gap;
				if (Mathf.Abs(rt.anchoredPosition.y + y) > TolerancePixels) rt.anchoredPosition = new Vector2(0f, -y);
				y += rt.sizeDelta.y;
				any = true;
			}

			var home = new Vector2(ScreenLeft, -top);
			// Comparing squared distance to 0.01 means the container moves only when it is more
			// than 0.1 px away from its spot.
			if ((container.anchoredPosition - home).sqrMagnitude > TolerancePixels)
				container.anchoredPosition = home;

			// The written bottom includes our cards, for example 102 + 244 = 346. With no active
			// cards it is Jatify's own column.
			if (achBottom != null) achBottom.SetValue(null, any ? top + y : jatifyColumn);
		}
	}
}
