/*
 * Exposes, as public static members, the texts, stats, rows and tracked quests for this mod's
 * page. Texts are localized on each read. Count, Signature and Rows each gather fresh map and
 * bounty lists from JatifyTreasurePage, so nothing is cached between calls. Tracker copies
 * TreasureQuestHud's quests into plain Quest objects. Toggle hands a row's key back to
 * TreasureTracking.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TreasureMaps
{
    // The feed Jatify UI reads through its public feed contract: a tab with
    // maps and bounties as rows, and the tracked quests.
    public static class JatifyFeed
    {
        internal const int ToneDim = 0;
        internal const int ToneGold = 1;
        internal const int ToneAccent = 2;

        const string TabIcon = "box";

        /// <summary>
        /// Always true, so the page is offered whenever it is asked for.
        /// </summary>
        public static bool Enabled { get { return true; } }

        public static string Tab { get { return L("$tm_page_tab"); } }
        public static string Icon { get { return TabIcon; } }
        public static string Title { get { return L("$tm_page_title"); } }
        public static string Foot { get { return L("$tm_page_foot"); } }
        /// <summary>
        /// Upper-cased with the invariant culture, so the result does not depend on the player's
        /// locale.
        /// </summary>
        public static string TrackerTitle { get { return L("$tm_page_title").ToUpperInvariant(); } }
        public static string[] StatLabels { get { return JatifyTreasurePage.StatLabels(); } }
        public static string[] Columns { get { return new[] { L("$tm_page_hunt"), L("$tm_page_status"), L("$tm_page_owner") }; } }

        public static int[] Stats() { return JatifyTreasurePage.Stats(); }

        public static string Count()
        {
            var maps = new List<Hunt>();
            var bounties = new List<Hunt>();
            JatifyTreasurePage.Gather(maps, bounties);
            return JatifyTreasurePage.CountLabel(maps.Count + bounties.Count);
        }

        public static string Signature()
        {
            var maps = new List<Hunt>();
            var bounties = new List<Hunt>();
            JatifyTreasurePage.Gather(maps, bounties);
            return JatifyTreasurePage.Signature(maps, bounties);
        }

        // Maps first, bounties after.
        public static IEnumerable Rows()
        {
            var maps = new List<Hunt>();
            var bounties = new List<Hunt>();
            JatifyTreasurePage.Gather(maps, bounties);

            // Read once, so every row's owner label is compared against the same id.
            long localId = TreasureHuntManager.LocalId;
            var rows = new List<Row>();
            AddSection(rows, L("$tm_codex_maps"), L("$tm_codex_none_maps"), maps, localId);
            AddSection(rows, L("$tm_codex_active_bounties"), L("$tm_codex_none_bounties"), bounties, localId);
            return rows;
        }

        /// <summary>
        /// Null or empty keys, such as those of the placeholder rows that carry no Key, are
        /// ignored.
        /// </summary>
        public static void Toggle(string key) { if (!string.IsNullOrEmpty(key)) TreasureTracking.Toggle(key); }

        public static IEnumerable Tracker()
        {
            var quests = new List<Quest>();
            // Each tracked quest becomes a Quest, with its Lines copied into an array.
            foreach (TrackedQuest quest in TreasureQuestHud.Quests())
                quests.Add(new Quest {
                    Key = quest.Key,
                    Icon = quest.Icon,
                    Name = quest.Name,
                    Right = quest.Right,
                    Lines = quest.Lines.ToArray(),
                });
            return quests;
        }

        static void AddSection(List<Row> rows, string section, string empty, List<Hunt> hunts, long localId)
        {
            // An empty list still yields one row holding the section name, an empty Name and the
            // none text as Sub, with no Key and Trackable false; with no bounties, for example,
            // the bounty section is that single row.
            if (hunts.Count == 0) { rows.Add(new Row { Section = section, Name = "", Sub = empty }); return; }
            foreach (Hunt hunt in hunts) rows.Add(new Row {
                Section = section,
                Key = hunt.Id,
                Icon = JatifyTreasurePage.KindIcon(hunt),
                Name = JatifyTreasurePage.HuntName(hunt),
                Sub = JatifyTreasurePage.KindLabel(hunt),
                Status = JatifyTreasurePage.Status(hunt, out Color color),
                Tone = JatifyTreasurePage.Tone(hunt),
                Right = JatifyTreasurePage.OwnerLabel(hunt, localId),
                Trackable = true,
                Tracked = TreasureTracking.IsTracked(hunt.Id),
            });
        }

        /// <summary>
        /// Falls back to the raw token while Localization has no instance yet.
        /// </summary>
        static string L(string token) { return Localization.instance != null ? Localization.instance.Localize(token) : token; }

        public sealed class Row
        {
            public string Section;              // new section when this changes
            public string Key, Name, Sub, Status, Right;
            public Sprite Icon;
            public int Tone;
            public bool Trackable, Tracked;
        }

        public sealed class Quest
        {
            public string Key, Name, Right;
            public Sprite Icon;
            public string[] Lines;
        }
    }
}
