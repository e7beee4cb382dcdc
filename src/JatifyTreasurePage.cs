/*
 * Fills a Jatify-style tab with every hunt the manager holds: a title with the total, five stat
 * cards, three column headers, and a list split into maps and bounties, each row with a follow
 * toggle. BuildPage lays out the fixed parts and clears the list key. RefreshPage gathers hunts
 * and builds a signature from the stats, the followed ids and each hunt's id, state, dungeon flag
 * and owner. It rebuilds the rows only when that signature changes or when forced. Toggling a row
 * updates TreasureTracking and forces a redraw. The static helpers take no page state, so other
 * code can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TreasureMaps
{
	/// <summary>
	/// Jatify's adventure screen, redrawn: the hunts that exist at all, who the treasure is
	/// reserved for, and what each stands at, each with a toggle to follow it.
	/// </summary>
	internal sealed class JatifyTreasurePage : JatifyTab
	{
		/// <summary>
		/// The one page instance.
		/// </summary>
		internal static readonly JatifyTreasurePage Instance = new JatifyTreasurePage();

		private RectTransform list;
		private TMP_Text count;
		private TMP_Text[] statValues;
		/// <summary>
		/// The signature of the last drawn list. Null makes the next refresh draw.
		/// </summary>
		private string listKey;

		protected override string TabName { get { return "Treasure-tab"; } }
		protected override string PageKey { get { return "treasure"; } }
		protected override string Label { get { return L("$tm_page_tab"); } }
		protected override string IconName { get { return "box"; } }

		protected override void Log(string message) { TreasureMapsPlugin.Log.LogWarning(message); }

		// What is counted, in the order the cards show it.
		private static readonly HuntKind[] StatKinds = new[]
		{
			HuntKind.Chest, HuntKind.Guardian, HuntKind.Fishing, HuntKind.Shipwreck, HuntKind.Bounty
		};

		// One localisation token per count, in the order of StatKinds.
		private static readonly string[] StatTokens = new[]
		{
			"$tm_page_stat_chests", "$tm_page_stat_guardians", "$tm_page_stat_fishing",
			"$tm_page_stat_shipwrecks", "$tm_page_stat_bounties"
		};

		/// <summary>
		/// The counts come back in StatKinds order, so index i pairs with StatLabels()[i] and with
		/// the stat card texts.
		/// </summary>
		internal static int[] Stats()
		{
			var counts = new int[StatKinds.Length];
			for (int i = 0; i < StatKinds.Length; i++) counts[i] = TreasureStats.Get(StatKinds[i]);
			return counts;
		}

		internal static string[] StatLabels()
		{
			var labels = new string[StatTokens.Length];
			for (int i = 0; i < StatTokens.Length; i++) labels[i] = L(StatTokens[i]);
			return labels;
		}

		/// <summary>
		/// The count is passed to the token as an invariant-culture string.
		/// </summary>
		internal static string CountLabel(int hunts) { return L("$tm_page_count", hunts.ToString(CultureInfo.InvariantCulture)); }

		/// <summary>
		/// Example: stats 3,0,1,0,2, followed ids "a,b", and one map h1 with state 0, no dungeon
		/// and owner 42 give "3,0,1,0,2,a,b#h1:0:False:42|#". A change to a hunt's name or biome
		/// alone does not change the signature.
		/// </summary>
		internal static string Signature(List<Hunt> maps, List<Hunt> bounties)
		{
			var key = new StringBuilder();
			foreach (int v in Stats()) key.Append(v).Append(',');
			key.Append(TreasureTracking.Signature()).Append('#');
			foreach (var hunt in maps) Append(key, hunt);
			key.Append('#');
			foreach (var hunt in bounties) Append(key, hunt);
			return key.ToString();
		}

		private static void Append(StringBuilder key, Hunt hunt)
		{
			key.Append(hunt.Id).Append(':').Append((int)hunt.State).Append(':')
			   .Append(hunt.Dungeon).Append(':').Append(hunt.Owner).Append('|');
		}

		/// <summary>
		/// The biome's display name is used when the catalog has the biome, otherwise the enum
		/// name. The localised kind word follows it.
		/// </summary>
		internal static string HuntName(Hunt hunt)
		{
			var biome = BiomeCatalog.Get(hunt.Biome);
			return (biome != null ? biome.DisplayName : hunt.Biome.ToString()) + " " + L(HuntKinds.TypeToken(hunt.Kind));
		}

		internal static string KindLabel(Hunt hunt)
		{
			return L(hunt.Bounty ? "$tm_page_kind_bounty" : "$tm_page_kind_map");
		}

		internal static string OwnerLabel(Hunt hunt, long localId)
		{
			// Another player's hunt with no stored name shows "-".
			if (hunt.Owner != localId)
				return string.IsNullOrEmpty(hunt.OwnerName) ? "-" : hunt.OwnerName;
			return L("$tm_page_you");
		}

		protected override void BuildPage(RectTransform page)
		{
			// Clearing the key makes the first refresh after a rebuild redraw the list.
			listKey = null;

			count = Title(page, L("$tm_page_title"));

			// Entries may be null, so RefreshPage checks each one before writing.
			statValues = StatCards(page, StatLabels(), StatsTop);

			Header(page, L("$tm_page_hunt"), HuntColumnLeft, HuntColumnWidth, ColumnHeaderTop, TextAlignmentOptions.Left);
			Header(page, L("$tm_page_status"), StatusColumnLeft, StatusColumnWidth, ColumnHeaderTop, TextAlignmentOptions.Left);
			Header(page, L("$tm_page_owner"), OwnerColumnLeft, OwnerColumnWidth, ColumnHeaderTop, TextAlignmentOptions.Right);

			Line(page, ListTopLine, true);
			list = List(page, ListTop, ListHeight);
			Line(page, ListBottomLine, false);

			Foot(page, L("$tm_page_foot"), FootTop);
		}

		// The column headers, which over this width have to split rather than fight.
		private const float HuntColumnLeft = 12f;
		private const float HuntColumnWidth = 260f;
		private const float StatusColumnLeft = 290f;
		private const float StatusColumnWidth = 190f;
		private const float OwnerColumnLeft = 490f;
		private const float OwnerColumnWidth = 140f;

		// What stands above the rule: the treasure itself, counted.
		private const float StatsTop = 52f;
		// Where the column headers sit, below the cards.
		private const float ColumnHeaderTop = 134f;

		// The rule above the list, named once so nothing sits on it.
		private const float ListTopLine = 158f;
		// Where the list begins, below that rule.
		private const float ListTop = 166f;
		// The list's height, fixed rather than measured off the screen.
		private const float ListHeight = 578f;
		// The rule below the list, named once so nothing sits on it.
		private const float ListBottomLine = 752f;
		// The footnote, below the last rule.
		private const float FootTop = 756f;

		protected override void RefreshPage(bool force)
		{
			// Nothing is drawn until BuildPage has made the list.
			if (list == null) return;

			var maps = new List<Hunt>();
			var bounties = new List<Hunt>();
			// Gathering and the signature run on every call, even when nothing is redrawn.
			Gather(maps, bounties);
			long local = TreasureHuntManager.LocalId;
			string key = Signature(maps, bounties);
			if (!force && key == listKey) return;
			listKey = key;

			// The counts above the list, refreshed only when they would change.
			for (int i = 0; i < StatKinds.Length; i++)
				if (statValues[i] != null)
					statValues[i].text = TreasureStats.Get(StatKinds[i]).ToString("N0", CultureInfo.InvariantCulture);
			// The title counts maps and bounties together.
			count.text = CountLabel(maps.Count + bounties.Count);

			ClearList(list);
			// Section and Empty return the next free y, which threads through every row. The
			// bounty section starts 6 lower, and the list's height is the final y plus 8.
			float y = Section(list, L("$tm_codex_maps"), 0f);
			if (maps.Count == 0) y = Empty(list, L("$tm_codex_none_maps"), y);
			foreach (var hunt in maps) y = HuntRow(hunt, local, y);

			y = Section(list, L("$tm_codex_active_bounties"), y + SectionGap);
			if (bounties.Count == 0) y = Empty(list, L("$tm_codex_none_bounties"), y);
			foreach (var hunt in bounties) y = HuntRow(hunt, local, y);

			list.sizeDelta = new Vector2(0f, y + ListBottomPadding);
		}

		private const float SectionGap = 6f;

		private const float ListBottomPadding = 8f;

		internal static void Gather(List<Hunt> maps, List<Hunt> bounties)
		{
			var manager = TreasureHuntManager.Instance;
			// With no manager or no local id, both lists stay empty and the page shows its empty
			// messages.
			if (manager == null || TreasureHuntManager.LocalId == 0L) return;
			// Each hunt goes to exactly one list, chosen by its Bounty flag.
			foreach (var hunt in manager.Hunts) (hunt.Bounty ? bounties : maps).Add(hunt);
		}

		private float HuntRow(Hunt hunt, long localId, float y)
		{
			Color colour;
			string status = Status(hunt, out colour);

			// The id is copied to a local, so each row's delegate toggles its own hunt.
			string id = hunt.Id;
			return Row(list, y, KindIcon(hunt), HuntName(hunt), KindLabel(hunt), status, colour,
				OwnerLabel(hunt, localId), TreasureTracking.IsTracked(id), delegate
			{
				TreasureTracking.Toggle(id);
				// A forced refresh redraws at once, so the row's toggle shows the new state.
				RefreshPage(true);
			});
		}

		// The hunt's state, and the colour that gives it away on the screen.
		internal static string Status(Hunt hunt, out Color colour)
		{
			// Killed is checked before Spawned. Any other state is dim text, worded by the dungeon
			// flag.
			if (hunt.State == HuntState.Killed) { colour = Accent; return L("$tm_codex_killed"); }
			if (hunt.State == HuntState.Spawned) { colour = Gold; return L("$tm_codex_found"); }
			colour = Dim;
			return L(hunt.Dungeon ? "$tm_codex_dungeon" : "$tm_codex_searching");
		}

		// A rank for the hunt's state: killed highest, then found, then the rest.
		internal static int Tone(Hunt hunt)
		{
			// The ranks follow the same branches as Status.
			if (hunt.State == HuntState.Killed) return JatifyFeed.ToneAccent;
			if (hunt.State == HuntState.Spawned) return JatifyFeed.ToneGold;
			return JatifyFeed.ToneDim;
		}

		/// <summary>
		/// Icons are cached for the whole session, keyed by kind, biome and dungeon flag.
		/// </summary>
		private static readonly Dictionary<string, Sprite> icons =
			new Dictionary<string, Sprite>();

		internal static Sprite KindIcon(Hunt hunt)
		{
			// The same kind and biome always bring the same thing, so each is rendered once.
			string key = ((int)hunt.Kind) + ":" + ((int)hunt.Biome) + ":" + hunt.Dungeon;
			Sprite icon;
			// A cached null falls through and is looked up again.
			if (icons.TryGetValue(key, out icon) && icon != null) return icon;

			switch (hunt.Kind)
			{
				case HuntKind.Chest: icon = PieceIcon("piece_chest_wood"); break;
				case HuntKind.Shipwreck: icon = PieceIcon("Karve"); break;
				case HuntKind.Fishing: icon = ItemIcon("FishingRod"); break;
				case HuntKind.Guardian:
					// The first guardian's trophy is used. Having no guardians leaves null, and
					// the coin fallback below applies.
					var guardians = BiomeCatalog.GetGuardians(hunt.Biome);
					icon = guardians.Count > 0 ? TrophyIcon(guardians[0]) : null;
					break;
				default:
					// A bounty, or a dungeon hunt, is the creature it tallies.
					var biome = BiomeCatalog.Get(hunt.Biome);
					if (biome != null && ZNetScene.instance != null)
					{
						var creatures = new List<string>();
						// Dungeon bosses are tried before bounty creatures. The first creature
						// whose trophy has an icon is used.
						if (hunt.Dungeon && biome.DungeonBosses != null)
							creatures.AddRange(BiomeCatalog.SplitList(biome.DungeonBosses.Value));
						if (biome.BountyCreatures != null)
							creatures.AddRange(BiomeCatalog.SplitList(biome.BountyCreatures.Value));
						foreach (var name in creatures)
						{
							icon = TrophyIcon(ZNetScene.instance.GetPrefab(name));
							if (icon != null) break;
						}
					}
					break;
			}
			// Coins stand in for any kind that found no icon.
			if (icon == null) icon = ItemIcon("Coins");
			icons[key] = icon;
			return icon;
		}

		/// <summary>
		/// Passes the token and any arguments to the game's localizer.
		/// </summary>
		private static string L(string token, params string[] args) { return Localization.instance.Localize(token, args); }
	}
}
