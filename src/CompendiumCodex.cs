using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    internal static class TreasureStats
    {
        private const string Prefix = "TreasureMaps_Stat_";
        private const string Heading = "#ffc864";

        private static string KeyFor(HuntKind kind)
        {
            switch (kind)
            {
                case HuntKind.Guardian:
                    return "Guardians";
                case HuntKind.Fishing:
                    return "Fishing";
                case HuntKind.Shipwreck:
                    return "Shipwrecks";
                case HuntKind.Bounty:
                    return "Bounties";
                default:
                    return "Chests";
            }
        }

        internal static int Get(HuntKind kind)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
            {
                return 0;
            }

            string stored;
            // A missing or non-numeric stored value counts as 0.
            return player.m_customData.TryGetValue(Prefix + KeyFor(kind), out stored) && int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        internal static void Add(HuntKind kind)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
            {
                return;
            }

            // Stored as invariant-culture text in the player's custom data, so the count is saved
            // with the character. For example, "4" becomes "5".
            player.m_customData[Prefix + KeyFor(kind)] = (Get(kind) + 1).ToString(CultureInfo.InvariantCulture);
        }

        private static string L(string token, params string[] args)
        {
            return Localization.instance.Localize(token, args);
        }

        internal static string BuildText()
        {
            StringBuilder text = new StringBuilder();
            text.Append("<color=").Append(Heading).Append("><b>").Append(L("$tm_codex_stats")).Append("</b></color>\n");
            StatLine(text, "$tm_codex_chests", HuntKind.Chest);
            StatLine(text, "$tm_codex_guardians", HuntKind.Guardian);
            StatLine(text, "$tm_codex_fishing", HuntKind.Fishing);
            StatLine(text, "$tm_codex_shipwrecks", HuntKind.Shipwreck);
            StatLine(text, "$tm_codex_bounties", HuntKind.Bounty);

            List<Hunt> maps = new List<Hunt>();
            List<Hunt> bounties = new List<Hunt>();
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            long local = TreasureHuntManager.LocalId;
            // LocalId 0 is treated as no local identity. Both sections then show their "none"
            // text.
            if (manager != null && local != 0)
            {
                foreach (Hunt hunt in manager.Hunts)
                {
                    if (hunt.Bounty)
                    {
                        bounties.Add(hunt);
                    }
                    else
                    {
                        maps.Add(hunt);
                    }
                }
            }

            HuntSection(text, "$tm_codex_maps", "$tm_codex_none_maps", maps, local);
            HuntSection(text, "$tm_codex_active_bounties", "$tm_codex_none_bounties", bounties, local);

            return text.ToString();
        }

        private static void StatLine(StringBuilder text, string token, HuntKind kind)
        {
            text.Append(L(token)).Append(": <color=orange>").Append(Get(kind).ToString(CultureInfo.InvariantCulture)).Append("</color>\n");
        }

        private static void HuntSection(StringBuilder text, string header, string none, List<Hunt> hunts, long local)
        {
            text.Append("\n<color=").Append(Heading).Append("><b>").Append(L(header)).Append("</b></color>\n");
            if (hunts.Count == 0)
            {
                text.Append("<color=#a0a0a0>").Append(L(none)).Append("</color>\n");
                return;
            }

            foreach (Hunt hunt in hunts)
            {
                BiomeDef biome = BiomeCatalog.Get(hunt.Biome);
                string biomeName = biome != null ? biome.DisplayName : hunt.Biome.ToString();
                text.Append("<b>").Append(biomeName).Append(' ').Append(L(HuntKinds.TypeToken(hunt.Kind))).Append("</b> - ");
                text.Append(StatusOf(hunt));
                List<string> details = new List<string>();
                // Only hunts owned by someone else show an owner.
                if (hunt.Owner != local && !string.IsNullOrEmpty(hunt.OwnerName))
                {
                    details.Add(L("$tm_codex_owner", hunt.OwnerName));
                }

                if (details.Count > 0)
                {
                    text.Append(" <color=#a0a0a0>(").Append(string.Join(", ", details.ToArray())).Append(")</color>");
                }

                text.Append('\n');
            }
        }

        private static string StatusOf(Hunt hunt)
        {
            if (hunt.State == HuntState.Killed)
            {
                return "<color=#78e678>" + L("$tm_codex_killed") + "</color>";
            }

            if (hunt.State == HuntState.Spawned)
            {
                return "<color=yellow>" + L("$tm_codex_found") + "</color>";
            }

            // Hunts that are neither killed nor spawned show as in a dungeon or still searching.
            return hunt.Dungeon ? L("$tm_codex_dungeon") : L("$tm_codex_searching");
        }
    }

    /// <summary>
    ///     Adds the treasure topic to the pause menu's compendium, right after "Active effects" (or at the top when that topic
    ///     isn't there). It is added each time TextsDialog.UpdateTextsList runs, so the page always shows the latest counts.
    /// </summary>
    [HarmonyPatch]
    internal static class CompendiumTabPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(TextsDialog), "UpdateTextsList");
        }

        private static bool Prepare()
        {
            // The patch is skipped when UpdateTextsList can't be found, rather than failing at
            // load.
            return TargetMethod() != null;
        }

        private static void Postfix(List<TextsDialog.TextInfo> ___m_texts)
        {
            if (___m_texts == null || Player.m_localPlayer == null)
            {
                return;
            }

            string activeEffects = Localization.instance.Localize("$inventory_activeeffects");
            // Inserts right after the topic whose title matches the localized "Active effects". If
            // there is no such topic, it goes at index 0.
            int index = 0;
            for (int i = 0; i < ___m_texts.Count; i++)
            {
                if (___m_texts[i].m_topic == activeEffects)
                {
                    index = i + 1;
                    break;
                }
            }

            ___m_texts.Insert(index, new TextsDialog.TextInfo(Localization.instance.Localize("$tm_codex_topic"), TreasureStats.BuildText()));
        }
    }
}
