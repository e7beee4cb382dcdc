using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TreasureMaps
{
    /// <summary>A tracked quest, in the shape the tracker draws it in from any mod.</summary>
    internal sealed class TrackedQuest
    {
        /// <summary>
        /// Tells quests apart in the render key.
        /// </summary>
        internal string Key;
        internal Sprite Icon;
        internal string Name;
        internal string Right;
        internal Color RightColour;
        internal readonly List<string> Lines = new List<string>();
    }

    /// <summary>Draws quests tracked by this mod as a group of cards beside Jatify's tracker, which shows only its own.</summary>
    ///
    /// <para>The group sits in a shared container placed under their tracker, and the height it takes is written back to their hud so their layout can follow it.</para>
    ///
    /// <para>Jatify's types are reached by name and their members by reflection rather than compiled against.</para>
    internal abstract class JatifyQuestHud
    {
        private const string ContainerName = "Drabevex-QuestTracker";

        private const float CardWidth = 300f;

        private const float Gap = 10f;

        //A group is moved only past this, so the edit it makes settles in one pass instead of chasing an invisible remainder.
        private const float TolerancePixels = 0.01f;

        //How often the quests are gathered.
        private const float CollectSeconds = 1f;

        private const float ScreenLeft = 24f;
        private const float ScreenTop = 22f;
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
        /// <summary>
        /// The header's 26 plus a 6-pixel gap.
        /// </summary>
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

        private static bool tried;
        private static PropertyInfo rootAch;
        private static FieldInfo achTracker;
        private static FieldInfo achBottom;
        private static FieldInfo cfgCollapsed;
        private static void Init()
        {
            // Lookups run once. A missing type leaves its members null, which turns off the
            // tracker (rootAch, achTracker), the folding (cfgCollapsed) or the write-back
            // (achBottom).
            if (tried) return;
            tried = true;

            var rootType = AccessTools.TypeByName("Jatify.UI.Root");
            var hudType = AccessTools.TypeByName("Jatify.UI.Deeds.AchHud");
            var cfgType = AccessTools.TypeByName("Jatify.UI.Cfg");

            rootAch = rootType != null ? AccessTools.Property(rootType, "Ach") : null;
            achTracker = hudType != null ? AccessTools.Field(hudType, "_tracker") : null;
            achBottom = hudType != null ? AccessTools.Field(hudType, "Bottom") : null;

            //The tracker's own collapse setting, so a folded tracker folds this group too.
            cfgCollapsed = cfgType != null ? AccessTools.Field(cfgType, "TrackerCollapsed") : null;
        }

        private RectTransform group;
        private string shownKey;
        private float nextCollect;
        private bool failed;
        private List<TrackedQuest> current = new List<TrackedQuest>();

        protected JatifyQuestHud() { }

        protected abstract string GroupName { get; }
        protected abstract string Title { get; }
        protected abstract void Log(string message);

        /// <summary>The quests to draw now.</summary>
        protected abstract List<TrackedQuest> Collect();

        /// <summary>Makes the next tick gather the quests again.</summary>
        internal void Refresh()
        {
            nextCollect = 0f;
        }

        internal void Tick()
        {
            // After one failure this hud stays off for the rest of the session, so the error is
            // logged once.
            if (failed) return;

            try
            {
                Init();

                if (!JatifyTab.Ready(Log) || rootAch == null || achTracker == null) return;

                // Ach is static, so it is read with no instance.
                var ach = rootAch.GetValue(null, null);
                var tracker = ach != null ? achTracker.GetValue(ach) as RectTransform : null;
                if (tracker == null || tracker.parent == null) return;

                var container = Container(tracker.parent);

                // Quests are gathered only while shown; while hidden the last list is kept.
                bool show = Player.m_localPlayer != null && !InventoryGui.IsVisible() && !StoreGui.IsVisible();

                // Gathering runs at most once per CollectSeconds. Refresh zeroes nextCollect so
                // the next shown tick gathers at once, as does the very first.
                if (show && Time.unscaledTime >= nextCollect)
                {
                    nextCollect = Time.unscaledTime + CollectSeconds;
                    // A null result counts as no quests, which hides the group.
                    current = Collect() ?? new List<TrackedQuest>();
                }

                show &= current.Count > 0;

                // This also rebuilds when their tracker's parent changes and a new container is
                // made. A destroyed group compares null in Unity and is rebuilt too.
                if (group == null || group.parent != container) BuildGroup(container);

                if (group.gameObject.activeSelf != show) group.gameObject.SetActive(show);

                if (show) Render(Collapsed());

                // Placed even when hidden, so an emptied group gives back its space and their
                // hud's bottom follows.
                Place(tracker, container);
            }
            catch (Exception ex)
            {
                failed = true;
                Log("The quest tracker failed and is turned off: " + ex);
            }
        }

        private static bool Collapsed()
        {
            // With no collapse setting the group reads as unfolded.
            var entry = cfgCollapsed != null ? cfgCollapsed.GetValue(null) as ConfigEntry<bool> : null;
            return entry != null && entry.Value;
        }

        private static void ToggleCollapsed()
        {
            var entry = cfgCollapsed != null ? cfgCollapsed.GetValue(null) as ConfigEntry<bool> : null;
            if (entry != null) entry.Value = !entry.Value;
        }

        private static RectTransform Container(Transform parent)
        {
            // Found by name, so a container that any group already made under this parent is
            // reused.
            var existing = parent.Find(ContainerName);
            if (existing != null) return (RectTransform)existing;

            var rect = new GameObject(ContainerName, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);

            var container = (RectTransform)rect;
            container.anchorMin = Anchor.TopLeft;
            container.anchorMax = Anchor.TopLeft;
            container.pivot = Anchor.TopLeft;
            container.anchoredPosition = new Vector2(ScreenLeft, -ScreenTop);
            // Zero height: the groups inside set their own sizes and Place stacks them.
            container.sizeDelta = new Vector2(CardWidth, 0f);
            return container;
        }

        private void BuildGroup(RectTransform container)
        {
            if (group != null) UnityEngine.Object.Destroy(group.gameObject);
            // Cleared so the next Render draws into the new group instead of matching the old key.
            shownKey = null;

            var gameObject = new GameObject(GroupName, typeof(RectTransform));
            gameObject.transform.SetParent(container, false);
            group = (RectTransform)gameObject.transform;
            JatifyTab.At(group, 0, 0, CardWidth, HeaderHeight);

            var names = new List<string>();
            foreach (Transform child in container) names.Add(child.name);
            names.Sort(StringComparer.Ordinal);

            // Siblings are ordered by name, so groups from different mods stack in the same order
            // whichever was built first.
            foreach (Transform child in container) child.SetSiblingIndex(names.IndexOf(child.name));
        }

        private void Render(bool collapsed)
        {
            var builder = new StringBuilder(collapsed ? "c" : "o");
            foreach (var quest in current)
            {
                builder.Append('|').Append(quest.Key).Append(':').Append(quest.Name).Append(':').Append(quest.Right);
                foreach (var line in quest.Lines) builder.Append(':').Append(line);
            }

            // The key covers the fold state and every drawn field, so an unchanged key skips the
            // rebuild and the children are not destroyed and recreated every frame.
            if (builder.ToString() == shownKey) return;
            shownKey = builder.ToString();

            // Everything under the group is rebuilt from scratch, header included.
            for (int i = group.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(group.GetChild(i).gameObject);

            //The header: title and count, and a button that folds the group down to it through the tracker's own setting.
            var header = new GameObject("Header", typeof(RectTransform), typeof(Image), typeof(Button));
            header.transform.SetParent(group, false);
            JatifyTab.At((RectTransform)header.transform, 0, 0, CardWidth, HeaderHeight);

            var clear = header.GetComponent<Image>();
            // The clear image is what the button hits; without a raycast target the invisible
            // header would take no clicks.
            clear.color = Color.clear;
            clear.raycastTarget = true;
            header.GetComponent<Button>().onClick.AddListener(ToggleCollapsed);

            var title = JatifyTab.Text(header.transform, "Title", Title, JatifyTab.Mono(), TitleFontSize, Color.white);
            title.characterSpacing = TitleSpacing;
            title.alignment = TextAlignmentOptions.MidlineLeft;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            JatifyTab.At(title.rectTransform, TitleLeft, 0, TitleWidth, HeaderHeight);

            // The badge follows the title's measured width, e.g. a 100-pixel title puts it at 4 +
            // 100 + 8 = 112.
            float badgeLeft = TitleLeft + title.GetPreferredValues(Title).x + BadgeGap;

            var badge = JatifyTab.Box(header.transform, "Count", JatifyTab.Accent, JatifyTab.Accent, BadgeRadius, out _);
            JatifyTab.At(badge.rectTransform, badgeLeft, BadgeTop, BadgeWidth, BadgeHeight);

            var count = JatifyTab.Text(badge.rectTransform, "N", current.Count.ToString(), JatifyTab.Mono(), BadgeFontSize, Palette.DarkInk);
            count.alignment = TextAlignmentOptions.Center;
            count.rectTransform.anchorMin = Vector2.zero;
            count.rectTransform.anchorMax = Vector2.one;
            count.rectTransform.offsetMin = Vector2.zero;
            count.rectTransform.offsetMax = Vector2.zero;

            float top = FirstCardTop;
            if (!collapsed)
            {
                // Each card adds its height and a 6-pixel gap, so one card with two lines gives 32
                // + (36 + 32 + 6) + 6 = 112.
                foreach (var quest in current) top = Card(quest, top) + CardGap;
            }
            else
            {
                // Folded, the group is only the header tall, 26, whatever the count.
                top = HeaderHeight;
            }

            group.sizeDelta = new Vector2(CardWidth, top);
        }

        /// <summary>One quest as a card: the panel and its edge strip, the icon, the name, the right label and up to three status lines; later lines are dropped rather than overrunning the panel.</summary>
        private float Card(TrackedQuest quest, float y)
        {
            int lines = Mathf.Min(quest.Lines.Count, MostLinesPerCard);
            // Padding goes only under status lines: no lines gives 36, three give 36 + 48 + 6 =
            // 90.
            float height = CardHeaderHeight + (lines * CardLineHeight) + (lines > 0 ? CardBottomPadding : 0f);
            var panel = JatifyTab.PanelImage(group, "Card", Palette.TrackerCard, CardRadius);
            var rect = panel.rectTransform;
            JatifyTab.At(rect, 0, y, CardWidth, height);
            // The card takes no pointer events, so only the header catches clicks.
            panel.raycastTarget = false;

            //The edge strip is masked by a rounded sprite so it follows the panel's left curve.
            var clip = JatifyTab.RoundedSprite(CardClipRadius);
            if (clip != null)
            {
                var edgeMask = JatifyTab.Img(rect, "EdgeClip", clip, Color.white);
                edgeMask.type = Image.Type.Sliced;
                edgeMask.rectTransform.anchorMin = Vector2.zero;
                edgeMask.rectTransform.anchorMax = Vector2.one;
                edgeMask.rectTransform.offsetMin = Vector2.zero;
                edgeMask.rectTransform.offsetMax = Vector2.zero;
                // The sprite shapes the clip but is not drawn itself. Without a rounded sprite the
                // card has no edge strip.
                edgeMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;

                JatifyTab.At(JatifyTab.Img(edgeMask.rectTransform, "Edge", null, JatifyTab.Accent).rectTransform, 0, 0, EdgeWidth, height);
            }

            if (quest.Icon != null)
            {
                var icon = JatifyTab.Img(rect, "Icon", quest.Icon, Color.white);
                icon.preserveAspect = true;
                JatifyTab.At(icon.rectTransform, CardIconLeft, CardIconTop, CardIconSize, CardIconSize);
            }

            var name = JatifyTab.Text(rect, "Name", quest.Name, JatifyTab.Bold(), CardNameSize, Color.white);
            name.alignment = TextAlignmentOptions.MidlineLeft;
            name.overflowMode = TextOverflowModes.Ellipsis;
            name.textWrappingMode = TextWrappingModes.NoWrap;
            JatifyTab.At(name.rectTransform, CardTextLeft, CardIconTop, CardNameWidth, CardRowHeight);

            var progress = JatifyTab.Text(rect, "Progress", quest.Right ?? "", JatifyTab.Mono(), ProgressSize, quest.RightColour);
            progress.alignment = TextAlignmentOptions.MidlineRight;
            progress.textWrappingMode = TextWrappingModes.NoWrap;
            JatifyTab.At(progress.rectTransform, ProgressLeft, CardIconTop, ProgressWidth, CardRowHeight);

            var dot = JatifyTab.CircleSprite();
            float lineY = CardHeaderHeight;
            for (int i = 0; i < lines; i++)
            {
                JatifyTab.At(JatifyTab.Img(rect, "Dot", dot, Palette.Bullet).rectTransform, CardTextLeft, lineY + BulletOffset, BulletSize, BulletSize);

                var line = JatifyTab.Text(rect, "Line", quest.Lines[i], JatifyTab.Medium(), LineFontSize, Palette.TrackerLine);
                line.overflowMode = TextOverflowModes.Ellipsis;
                line.textWrappingMode = TextWrappingModes.NoWrap;
                JatifyTab.At(line.rectTransform, LineTextLeft, lineY, LineTextWidth, CardLineHeight);

                lineY += CardLineHeight;
            }

            return y + height;
        }

        /// <summary>Places the container under the tracker, or at the top when the tracker is hidden, stacks the groups in it, and tells their hud how far down the whole column reaches.</summary>
        private static void Place(RectTransform tracker, RectTransform container)
        {
            //The tracker's height is the lowest edge of its active children.
            float trackerHeight = 0f;
            if (tracker.gameObject.activeSelf)
            {
                float panelHeight = 0f;
                foreach (Transform child in tracker)
                {
                    var rect = child as RectTransform;
                    if (rect == null || !child.gameObject.activeSelf) continue;
                    // Children are read as hanging down from the top, so one at y -40 and 120 tall
                    // reaches 160. With ScreenTop that puts the tracker's foot at 182 and the
                    // container at 192.
                    panelHeight = Mathf.Max(panelHeight, -rect.anchoredPosition.y + rect.sizeDelta.y);
                }

                trackerHeight = ScreenTop + panelHeight;
            }

            // An active tracker always yields at least ScreenTop, so only a hidden tracker puts
            // the container at the top.
            float bottom = trackerHeight > 0f ? trackerHeight + Gap : ScreenTop;

            //The active groups, stacked under one another with a gap, so a group that empties closes its own gap.
            float pushed = 0f;
            bool dropsDown = false;
            foreach (Transform child in container)
            {
                var rect = child as RectTransform;
                if (rect == null || !child.gameObject.activeSelf) continue;

                // The gap goes before every active group but the first, so the column ends without
                // a trailing gap; inactive groups take no space.
                if (dropsDown) pushed += Gap;
                // Groups are pinned to x 0 and moved only when off by more than the tolerance.
                if (Mathf.Abs(rect.anchoredPosition.y + pushed) > TolerancePixels) rect.anchoredPosition = new Vector2(0, -pushed);
                pushed += rect.sizeDelta.y;
                dropsDown = true;
            }

            var at = new Vector2(ScreenLeft, -bottom);
            // Compared squared, so the container moves only when it is more than 0.1 pixel off; a
            // drift of 0.05 gives 0.0025 and leaves it alone.
            if ((container.anchoredPosition - at).sqrMagnitude > TolerancePixels) container.anchoredPosition = at;

            // Their hud lays out below this value. With groups shown it is the column's foot, e.g.
            // bottom 192 plus one 112-pixel group gives 304. With none it falls back to the
            // tracker's own height, which is 0 when the tracker is hidden.
            if (achBottom != null) achBottom.SetValue(null, dropsDown ? bottom + pushed : trackerHeight);
        }
    }

    /// <summary>The treasure page in Jatify's interface: hunt statistics and the maps and bounties in play.</summary>
    internal sealed class JatifyTreasurePage : JatifyTab
    {
        internal static readonly JatifyTreasurePage Instance = new JatifyTreasurePage();

        private const float StatsTop = 52;
        private const float ColumnHeaderTop = 134;
        private const float HuntColumnLeft = 12;
        private const float HuntColumnWidth = 260;
        private const float StatusColumnLeft = 290;
        private const float StatusColumnWidth = 190;
        private const float OwnerColumnLeft = 490;
        private const float OwnerColumnWidth = 140;
        private const float ListTopLine = 158;
        private const float ListTop = 166;
        private const float ListHeight = 578;
        private const float ListBottomLine = 752;
        private const float FootTop = 756;
        private const float SectionGap = 6;
        private const float ListBottomPadding = 8;

        private static readonly HuntKind[] StatKinds =
        {
            HuntKind.Chest, HuntKind.Guardian, HuntKind.Fishing, HuntKind.Shipwreck, HuntKind.Bounty
        };

        private static readonly string[] StatTokens = { "$tm_page_stat_chests", "$tm_page_stat_guardians", "$tm_page_stat_fishing", "$tm_page_stat_shipwrecks", "$tm_page_stat_bounties" };

        protected override string TabName { get { return "Treasure-tab"; } }
        protected override string PageKey { get { return "treasure"; } }
        protected override string Label { get { return L("$tm_page_tab"); } }
        protected override string IconName { get { return "box"; } }
        protected override void Log(string message) { TreasureMapsPlugin.Log.LogWarning(message); }

        private RectTransform list;
        private TMP_Text count;
        private TMP_Text[] statValues;
        private string listKey;
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        protected override void BuildPage(RectTransform page)
        {
            listKey = null;

            count = Title(page, L("$tm_page_title"));
            var labels = new string[StatTokens.Length];
            for (int i = 0; i < StatTokens.Length; i++) labels[i] = L(StatTokens[i]);
            statValues = StatCards(page, labels, StatsTop);

            Header(page, L("$tm_page_hunt"), HuntColumnLeft, HuntColumnWidth, ColumnHeaderTop, TextAlignmentOptions.MidlineLeft);
            Header(page, L("$tm_page_status"), StatusColumnLeft, StatusColumnWidth, ColumnHeaderTop, TextAlignmentOptions.MidlineLeft);
            Header(page, L("$tm_page_owner"), OwnerColumnLeft, OwnerColumnWidth, ColumnHeaderTop, TextAlignmentOptions.MidlineRight);

            Line(page, ListTopLine, true);
            list = List(page, ListTop, ListHeight);
            Line(page, ListBottomLine, false);
            Foot(page, L("$tm_page_foot"), FootTop);
        }

        protected override void RefreshPage(bool force)
        {
            if (list == null) return;

            var maps = new List<Hunt>();
            var bounties = new List<Hunt>();
            var manager = TreasureHuntManager.Instance;
            long id = TreasureHuntManager.LocalId;

            // With no manager or no local id both lists stay empty and the page shows its empty
            // notes.
            if (manager != null && id != 0L)
            {
                foreach (var hunt in manager.Hunts) (hunt.Bounty ? bounties : maps).Add(hunt);
            }

            // The key holds the stats, the tracked ids and each hunt's id, state, dungeon flag and
            // owner. The rows rebuild only when it changes or a refresh is forced.
            var key = new StringBuilder();
            foreach (var kind in StatKinds) key.Append(TreasureStats.Get(kind)).Append(',');
            key.Append(TreasureTracking.Signature()).Append('#');
            foreach (var hunt in maps) Append(key, hunt);
            key.Append('#');
            foreach (var hunt in bounties) Append(key, hunt);

            if (!force && key.ToString() == listKey) return;
            listKey = key.ToString();

            for (int i = 0; i < StatKinds.Length; i++)
            {
                // Fixed culture, so 12345 shows as "12,345" in every locale.
                if (statValues[i] != null) statValues[i].text = TreasureStats.Get(StatKinds[i]).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            }

            count.text = L("$tm_page_count", (maps.Count + bounties.Count).ToString(System.Globalization.CultureInfo.InvariantCulture));

            ClearList(list);

            float y = Section(list, L("$tm_codex_maps"), 0f);
            if (maps.Count == 0) y = Empty(list, L("$tm_codex_none_maps"), y);
            foreach (var hunt in maps) y = HuntRow(hunt, id, y);

            // Sections are 6 apart.
            y = Section(list, L("$tm_codex_active_bounties"), y + SectionGap);
            if (bounties.Count == 0) y = Empty(list, L("$tm_codex_none_bounties"), y);
            foreach (var hunt in bounties) y = HuntRow(hunt, id, y);

            // The height fits the last row plus 8.
            list.sizeDelta = new Vector2(0, y + ListBottomPadding);
        }

        private static void Append(StringBuilder key, Hunt hunt)
        {
            key.Append(hunt.Id).Append(':').Append((int)hunt.State).Append(':').Append(hunt.Dungeon).Append(':').Append(hunt.Owner).Append('|');
        }

        private float HuntRow(Hunt hunt, long localId, float y)
        {
            var biome = BiomeCatalog.Get(hunt.Biome);
            string name = (biome != null ? biome.DisplayName : hunt.Biome.ToString()) + " " + L(HuntKinds.TypeToken(hunt.Kind));
            string type = L(hunt.Bounty ? "$tm_page_kind_bounty" : "$tm_page_kind_map");

            Color statusColour;
            string status = Status(hunt, out statusColour);
            // "-" when the owner has no name.
            string owner = hunt.Owner == localId ? L("$tm_page_you") : (string.IsNullOrEmpty(hunt.OwnerName) ? "-" : hunt.OwnerName);

            // Copied to a local so the button acts on this row's hunt.
            string id = hunt.Id;
            return Row(list, y, KindIcon(hunt), name, type, status, statusColour, owner, TreasureTracking.IsTracked(id), () =>
            {
                TreasureTracking.Toggle(id);
                // Forced so the row's tracked state repaints at once.
                RefreshPage(true);
            });
        }

        internal static string Status(Hunt hunt, out Color colour)
        {
            // Killed wins over found, and found over the search states.
            if (hunt.State == HuntState.Killed) { colour = Accent; return L("$tm_codex_killed"); }
            if (hunt.State == HuntState.Spawned) { colour = Gold; return L("$tm_codex_found"); }
            colour = Dim; return L(hunt.Dungeon ? "$tm_codex_dungeon" : "$tm_codex_searching");
        }

        internal static Sprite KindIcon(Hunt hunt)
        {
            // Icons are cached per kind, biome and dungeon flag, the only inputs the lookup uses.
            string key = ((int)hunt.Kind) + ":" + ((int)hunt.Biome) + ":" + hunt.Dungeon;
            Sprite sprite;
            // A cached sprite that Unity has destroyed compares null and is looked up again.
            if (icons.TryGetValue(key, out sprite) && sprite != null) return sprite;

            switch (hunt.Kind)
            {
                case HuntKind.Chest: sprite = PieceIcon("piece_chest_wood"); break;
                case HuntKind.Shipwreck: sprite = PieceIcon("Karve"); break;
                case HuntKind.Fishing: sprite = ItemIcon("FishingRod"); break;
                case HuntKind.Guardian:
                {
                    var trophies = BiomeCatalog.GetGuardians(hunt.Biome);
                    sprite = trophies.Count > 0 ? TrophyIcon(trophies[0]) : null;
                    break;
                }
                default:
                {
                    var biome = BiomeCatalog.Get(hunt.Biome);
                    if (biome != null && ZNetScene.instance != null)
                    {
                        var names = new List<string>();
                        // Dungeon bosses are tried before bounty creatures; the first prefab with
                        // a trophy icon wins.
                        if (hunt.Dungeon && biome.DungeonBosses != null) names.AddRange(BiomeCatalog.SplitList(biome.DungeonBosses.Value));
                        if (biome.BountyCreatures != null) names.AddRange(BiomeCatalog.SplitList(biome.BountyCreatures.Value));

                        foreach (var name in names)
                        {
                            sprite = TrophyIcon(ZNetScene.instance.GetPrefab(name));
                            if (sprite != null) break;
                        }
                    }
                    break;
                }
            }

            // Coins whenever no other icon is found.
            if (sprite == null) sprite = ItemIcon("Coins");
            icons[key] = sprite;
            return sprite;
        }

        private static string L(string token, params string[] args) { return Localization.instance.Localize(token, args); }
    }

    /// <summary>Which hunts the quest tracker shows, chosen on the hunt's own row. The chosen ids travel with the player's save, so a tracked hunt is still tracked on the next login.</summary>
    internal static class TreasureTracking
    {
        /// <summary>
        /// The ids are kept comma-joined in the player's custom data, which saves with the
        /// character.
        /// </summary>
        private const string Key = "TreasureMaps.Tracked";

        //How many a player can track at once.
        private const int Max = 5;

        internal static List<string> Ids()
        {
            var ids = new List<string>();
            var player = Player.m_localPlayer;

            string raw;
            if (player == null || !player.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw)) return ids;

            foreach (var id in raw.Split(','))
            {
                // Empty and repeated ids are dropped, and the first occurrence keeps its place in
                // the order.
                if (id.Length == 0 || ids.Contains(id)) continue;
                ids.Add(id);
            }

            return ids;
        }

        private static void Save(List<string> ids)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            // An empty list removes the entry rather than storing an empty string.
            if (ids.Count == 0) player.m_customData.Remove(Key);
            else player.m_customData[Key] = string.Join(",", ids.ToArray());
        }

        internal static bool IsTracked(string id) { return Ids().Contains(id); }

        /// <summary>Part of the codex's own key, so the button repaints with the list and not only when the rows rebuild.</summary>
        internal static string Signature() { return string.Join(",", Ids().ToArray()); }

        /// <summary>Takes off the ids that no longer name a hunt in the given list.</summary>
        internal static void Prune(IList<Hunt> hunts)
        {
            var ids = Ids();
            int before = ids.Count;
            ids.RemoveAll(id => {
                foreach (var hunt in hunts) if (hunt.Id == id) return false;
                return true;
            });
            // Written back only when something was removed.
            if (ids.Count != before) Save(ids);
        }

        /// <summary>Tracks or untracks a hunt. The order kept is tracking order; adding past the limit takes off the oldest one rather than refusing.</summary>
        internal static void Toggle(string id)
        {
            var ids = Ids();
            if (!ids.Remove(id))
            {
                // A sixth id pushes out the first one tracked.
                if (ids.Count >= Max) ids.RemoveAt(0);
                ids.Add(id);
            }
            Save(ids);
            // The tracker gathers again on its next tick instead of waiting up to a second.
            TreasureQuestHud.Instance.Refresh();
        }
    }

    /// <summary>The hunts the player tracked, shown in Jatify's tracker with their status and distance.</summary>
    internal sealed class TreasureQuestHud : JatifyQuestHud
    {
        internal static readonly TreasureQuestHud Instance = new TreasureQuestHud();

        protected override string GroupName { get { return "Treasure"; } }
        protected override string Title { get { return Localization.instance.Localize("$tm_page_title").ToUpperInvariant(); } }
        protected override void Log(string message) { TreasureMapsPlugin.Log.LogWarning(message); }

        private const float DistanceRounding = 10f;

        protected override List<TrackedQuest> Collect()
        {
            var quests = new List<TrackedQuest>();
            var manager = TreasureHuntManager.Instance;
            var player = Player.m_localPlayer;
            if (manager == null || player == null) return quests;

            //Only once the hunts are loaded: pruning against an empty list would clear every tracked hunt.
            if (manager.Hunts.Count > 0) TreasureTracking.Prune(manager.Hunts);

            // Cards follow tracking order; a tracked id with no hunt is skipped.
            foreach (var trackedId in TreasureTracking.Ids())
            {
                Hunt hunt = null;
                foreach (var candidate in manager.Hunts)
                {
                    if (candidate.Id != trackedId) continue;
                    hunt = candidate;
                    break;
                }
                if (hunt == null) continue;

                var biome = BiomeCatalog.Get(hunt.Biome);
                string name = biome != null ? biome.DisplayName : hunt.Biome.ToString();

                Color colour;
                string status = JatifyTreasurePage.Status(hunt, out colour);

                var quest = new TrackedQuest();
                quest.Key = hunt.Id;
                quest.Icon = JatifyTreasurePage.KindIcon(hunt);
                quest.Name = name + " " + Localization.instance.Localize(HuntKinds.TypeToken(hunt.Kind));
                quest.Right = Localization.instance.Localize(hunt.Bounty ? "$tm_page_kind_bounty" : "$tm_page_kind_map");
                quest.RightColour = JatifyTab.Accent;
                // The first letter is upper-cased for the card line.
                quest.Lines.Add(char.ToUpperInvariant(status[0]) + status.Substring(1));

                var pin = hunt.PinPos;
                var here = player.transform.position;
                // Horizontal distance only, rounded to the nearest 10 m: 1234 m shows as 1230, and
                // 4 m as 0.
                int metres = Mathf.RoundToInt(new Vector2(pin.x - here.x, pin.z - here.z).magnitude / DistanceRounding) * (int)DistanceRounding;
                quest.Lines.Add(metres + " m away");

                quests.Add(quest);
            }
            return quests;
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class TreasureQuestHudTick
    {
        //Only patched when Jatify's interface is loaded.
        private static bool Prepare()
        {
            // Harmony skips the patch when Prepare returns false.
            return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("jatify.ui");
        }

        private static void Postfix()
        {
            // Runs after every Hud.Update; the hud throttles its own gathering.
            TreasureQuestHud.Instance.Tick();
        }
    }
}
