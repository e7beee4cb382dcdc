/*
 * Builds the tracker cards for the treasure hunts the player has tracked, and refreshes the
 * tracker each frame through a Harmony postfix on Hud.Update. The postfix is applied only when the
 * "jatify.ui" plugin is loaded. Collect prunes the tracked ids against the loaded hunts and
 * matches each id to its hunt. It then fills a card with the biome and kind name, the map or
 * bounty label, the status and the horizontal distance. Both Quests() and the patch go through the
 * shared Instance.
 */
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
    /// <summary>The hunts the player tracked, shown in Jatify's tracker with their status and distance.</summary>
    internal sealed class TreasureQuestHud : JatifyQuestHud
    {
        internal static readonly TreasureQuestHud Instance = new TreasureQuestHud();

        protected override string GroupName { get { return "Treasure"; } }
        protected override string Title { get { return Localization.instance.Localize("$tm_page_title").ToUpperInvariant(); } }
        protected override void Log(string message) { TreasureMapsPlugin.Log.LogWarning(message); }

        /// <summary>
        /// Distances are shown as multiples of this many metres.
        /// </summary>
        private const float DistanceRounding = 10f;

        /// <summary>The tracked-hunt cards, gathered fresh (JatifyFeed reads them).</summary>
        internal static List<TrackedQuest> Quests() { return Instance.Collect(); }

        protected override List<TrackedQuest> Collect()
        {
            var quests = new List<TrackedQuest>();
            var manager = TreasureHuntManager.Instance;
            var player = Player.m_localPlayer;
            // Returns an empty list until both the hunt manager and the local player exist.
            if (manager == null || player == null) return quests;

            //Only once the hunts are loaded: pruning against an empty list would clear every tracked hunt.
            if (manager.Hunts.Count > 0) TreasureTracking.Prune(manager.Hunts);

            // Cards keep the order of the tracked ids; an id whose hunt is not in the manager
            // gives no card.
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
                // Falls back to the enum name when the catalog has no entry for the biome.
                string name = biome != null ? biome.DisplayName : hunt.Biome.ToString();

                Color colour;
                string status = JatifyTreasurePage.Status(hunt, out colour);

                var quest = new TrackedQuest();
                quest.Key = hunt.Id;
                quest.Icon = JatifyTreasurePage.KindIcon(hunt);
                quest.Name = name + " " + Localization.instance.Localize(HuntKinds.TypeToken(hunt.Kind));
                quest.Right = Localization.instance.Localize(hunt.Bounty ? "$tm_page_kind_bounty" : "$tm_page_kind_map");
                quest.RightColour = JatifyTab.Accent;
                // Status must be non-empty here, since its first character is read to capitalise
                // it.
                quest.Lines.Add(char.ToUpperInvariant(status[0]) + status.Substring(1));

                var pin = hunt.PinPos;
                var here = player.transform.position;
                // Only x and z count, so height is ignored; a gap of 347 m gives 34.7, rounds to
                // 35, and shows 350.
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
            // When this returns false, Harmony skips the patch entirely.
            return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("jatify.ui");
        }

        private static void Postfix()
        {
            TreasureQuestHud.Instance.Tick();
        }
    }
}
