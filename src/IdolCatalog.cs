/*
 * Builds and caches the list of battle and protection idols from the object db, then answers
 * reward questions about it. Build runs lazily on the first ExpectedValue or Pick call: recipe
 * upgrader resources become idols, with their half taken from the crafted item's type and their
 * tier from the recipe's materials, and idol-named items no recipe uses are added after that. Name
 * keywords then settle the half and the tier, and configured override lists can replace either
 * half. Clear drops the cache so the next call rebuilds it, with MatchIdolTier narrowing both
 * callers to the nearest populated tier.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    // The battle and protection idols. Which exist is taken from the object db rather than hardcoded, so it has to
    // run after the db is populated.
    internal static class IdolCatalog
    {
        /// <summary>
        /// Resource prefab names are matched case-insensitively. A recipe's tier is the highest
        /// listed material it needs, so a recipe needing Iron and WolfPelt is tier 4. A recipe
        /// using only unlisted materials gives tier 0.
        /// </summary>
        internal static readonly Dictionary<string, int> MaterialTiers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Flint", 1 }, { "LeatherScraps", 1 }, { "DeerHide", 1 },
            { "Bronze", 2 }, { "Copper", 2 }, { "Tin", 2 }, { "TrollHide", 2 }, { "RoundLog", 2 },
            { "Iron", 3 }, { "ElderBark", 3 }, { "Chain", 3 },
            { "Silver", 4 }, { "WolfPelt", 4 }, { "WolfFang", 4 }, { "Obsidian", 4 }, { "DragonTear", 4 },
            { "BlackMetal", 5 }, { "LinenThread", 5 }, { "LoxPelt", 5 }, { "Needle", 5 },
            { "BlackMarble", 6 }, { "Eitr", 6 }, { "Carapace", 6 }, { "ScaleHide", 6 }, { "YggdrasilWood", 6 }, { "Mandible", 6 },
            { "Flametal", 7 }, { "FlametalNew", 7 }, { "AskHide", 7 }, { "CharredBone", 7 }, { "Grausten", 7 }, { "MorgenSinew", 7 },
            { "Bloodgold", 8 },
        };

        /// <summary>
        /// After the recipe scan one prefab can carry both flags. Tier 0 means no tier was found.
        /// </summary>
        private sealed class IdolInfo
        {
            public GameObject Prefab;
            public bool Battle;
            public bool Protection;
            public int Tier;
        }

        /// <summary>
        /// Chance of drawing from the battle half when both halves have idols.
        /// </summary>
        private const float EvenOdds = 0.5f;

        /// <summary>
        /// Null means not built yet. Once built, the list stays as it is until Clear is called.
        /// </summary>
        private static List<IdolInfo> idols;

        internal static void Clear()
        {
            idols = null;
        }

        /// <summary>
        /// Lowercases the text and strips underscores, spaces and dollar signs, so "$item_Battle
        /// Idol" becomes "itembattleidol". Null becomes an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? "").ToLowerInvariant().Replace("_", "").Replace(" ", "").Replace("$", "");
        }

        /// <summary>
        /// Joins the prefab name and the item's name token, so a keyword check matches either one.
        /// Prefabs without an ItemDrop contribute only their name.
        /// </summary>
        private static string Text(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();

            return Normalize(prefab.name) + " " + (drop != null ? Normalize(drop.m_itemData.m_shared.m_name) : "");
        }

        // Armour slots and shields.
        private static bool IsProtectionGear(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Shield
                   || type == ItemDrop.ItemData.ItemType.Helmet
                   || type == ItemDrop.ItemData.ItemType.Legs
                   || type == ItemDrop.ItemData.ItemType.Shoulder
                   || type == ItemDrop.ItemData.ItemType.Chest
                   || type == ItemDrop.ItemData.ItemType.Hands;
        }

        /// <summary>
        /// Entries are keyed by the prefab reference, so an idol used by several recipes builds up
        /// its flags on one entry.
        /// </summary>
        private static IdolInfo GetOrAdd(Dictionary<GameObject, IdolInfo> found, GameObject prefab)
        {
            IdolInfo info;

            if (!found.TryGetValue(prefab, out info))
            {
                info = new IdolInfo { Prefab = prefab };
                found[prefab] = info;
            }

            return info;
        }

        private static void Build()
        {
            if (idols != null)
            {
                return;
            }

            // The list is assigned before the db check, so building with no db caches an empty
            // list until Clear.
            idols = new List<IdolInfo>();

            ObjectDB db = ObjectDB.instance;

            if (db == null)
            {
                return;
            }

            Dictionary<GameObject, IdolInfo> found = new Dictionary<GameObject, IdolInfo>();
            Dictionary<GameObject, int> tiers = new Dictionary<GameObject, int>();

            // An idol is any upgrader resource of a recipe. A recipe for protection gear marks it as a protection
            // idol, anything else as a battle idol, and its tier is the highest tier among the recipe's other materials.
            foreach (Recipe recipe in db.m_recipes)
            {
                // Recipes without resources or a result item are skipped.
                if (recipe == null || recipe.m_resources == null || recipe.m_item == null)
                {
                    continue;
                }

                int tier = 0;
                GameObject idol = null;

                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement == null || requirement.m_resItem == null)
                    {
                        continue;
                    }

                    // If a recipe has several upgrader resources, the last one is the idol.
                    if (requirement.m_upgraderResource)
                    {
                        idol = requirement.m_resItem.gameObject;
                    }
                    else
                    {
                        int materialTier;

                        if (MaterialTiers.TryGetValue(requirement.m_resItem.gameObject.name, out materialTier))
                        {
                            tier = Mathf.Max(tier, materialTier);
                        }
                    }
                }

                if (idol == null)
                {
                    continue;
                }

                IdolInfo info = GetOrAdd(found, idol);

                // The crafted item's type decides the half. A prefab used for both armour and
                // weapons ends up with both flags.
                if (IsProtectionGear(recipe.m_item.m_itemData.m_shared.m_itemType))
                {
                    info.Protection = true;
                }
                else
                {
                    info.Battle = true;
                }

                // A missing entry reads as 0, so the idol keeps the highest tier of all the
                // recipes it upgrades.
                int existing;
                tiers.TryGetValue(idol, out existing);
                tiers[idol] = Mathf.Max(existing, tier);
            }

            // Items named as idols that no recipe uses still count.
            foreach (GameObject prefab in db.m_items)
            {
                // Idols already found through recipes are skipped here, so only unused items are
                // checked by name.
                if (prefab == null || found.ContainsKey(prefab))
                {
                    continue;
                }

                string text = Text(prefab);

                if (!text.Contains("idol"))
                {
                    continue;
                }

                // An item has to name both "idol" and a half; an idol naming neither half is
                // ignored.
                bool battle = text.Contains("battle") || text.Contains("weapon");
                bool protection = text.Contains("protect") || text.Contains("armor") || text.Contains("armour");

                if (!battle && !protection)
                {
                    continue;
                }

                IdolInfo info = GetOrAdd(found, prefab);
                info.Battle |= battle;
                info.Protection |= protection;
            }

            // An explicit "battle" in the text makes the idol battle-only and is checked first, so
            // text with both words counts as battle. An idol that names neither keeps whatever its
            // recipes set, which can be both halves.
            foreach (IdolInfo info in found.Values)
            {
                string text = Text(info.Prefab);

                if (text.Contains("battle"))
                {
                    info.Battle = true;
                    info.Protection = false;
                }
                else if (text.Contains("protect"))
                {
                    info.Protection = true;
                    info.Battle = false;
                }

                // A tier named in the idol's name wins, then the recipe's material tier.
                info.Tier = TierFromName(text);

                // Falls back to the recipe tier when no keyword matched.
                if (info.Tier == 0)
                {
                    // TryGetValue writes 0 when the idol had no recipe tier, which leaves the tier
                    // unknown.
                    tiers.TryGetValue(info.Prefab, out info.Tier);
                }

                idols.Add(info);
            }

            // Overrides run after detection. The battle list is applied first, and its new entries
            // are never flagged protection, so the protection override cannot remove them.
            ApplyOverride(db, TreasureMapsPlugin.BattleIdols.Value, true);
            ApplyOverride(db, TreasureMapsPlugin.ProtectionIdols.Value, false);
        }

        /// <summary>
        /// An empty list leaves the detected idols untouched. Names missing from the db are
        /// skipped, so a list in which no name resolves leaves that half empty. Override idols take
        /// their tier only from name keywords, so without one they get tier 0, which tier matching
        /// never selects.
        /// </summary>
        private static void ApplyOverride(ObjectDB db, string raw, bool battle)
        {
            List<string> names = BiomeCatalog.SplitList(raw);

            if (names.Count == 0)
            {
                return;
            }

            // Override changes the whole half - an altar keyed to a handful of custom items wouldn't count
            // the vanilla idols at all.
            idols.RemoveAll(delegate(IdolInfo info) { return battle ? info.Battle : info.Protection; });

            foreach (string name in names)
            {
                GameObject prefab = db.GetItemPrefab(name);

                if (prefab != null)
                {
                    idols.Add(new IdolInfo { Prefab = prefab, Battle = battle, Protection = !battle, Tier = TierFromName(Text(prefab)) });
                }
            }
        }

        // Keyword tier of an idol, scanning the biome catalog from its last entry to its first.
        private static int TierFromName(string text)
        {
            // The first keyword found wins, so later catalog entries take precedence when several
            // match. Contains is an ordinal, case-sensitive check against the normalized text.
            for (int i = BiomeCatalog.All.Count - 1; i >= 0; i--)
            {
                BiomeDef def = BiomeCatalog.All[i];

                foreach (string keyword in def.IdolKeywords)
                {
                    if (text.Contains(keyword))
                    {
                        return def.Tier;
                    }
                }
            }

            // 0 means no keyword matched.
            return 0;
        }

        // The average value over all idols. When tiers are matched, only the idols of the highest tier at or below
        // the biome's that has any count.
        internal static float ExpectedValue(Heightmap.Biome biome, Func<GameObject, float> value)
        {
            Build();

            // Returning early here also avoids dividing by a zero count.
            if (idols.Count == 0)
            {
                return 0f;
            }

            List<IdolInfo> eligible = idols;
            BiomeDef def = BiomeCatalog.Get(biome);

            if (TreasureMapsPlugin.MatchIdolTier.Value && def != null)
            {
                // Walks down from the biome's effective tier to 1. Tier-0 idols never match, and
                // if no tier in the range has idols, every idol stays eligible.
                for (int tier = BiomeCatalog.EffectiveTier(def); tier >= 1; tier--)
                {
                    List<IdolInfo> matching = idols.FindAll(delegate(IdolInfo info) { return info.Tier == tier; });

                    if (matching.Count > 0)
                    {
                        eligible = matching;
                        break;
                    }
                }
            }

            float total = 0f;

            foreach (IdolInfo info in eligible)
            {
                total += value(info.Prefab);
            }

            // A plain mean with each eligible idol weighted equally.
            return total / eligible.Count;
        }

        internal static GameObject Pick(Heightmap.Biome biome)
        {
            Build();

            List<IdolInfo> battle = new List<IdolInfo>();
            List<IdolInfo> protection = new List<IdolInfo>();

            foreach (IdolInfo info in idols)
            {
                // An idol flagged for both halves joins both lists.
                if (info.Battle) battle.Add(info);
                if (info.Protection) protection.Add(info);
            }

            List<IdolInfo> source;

            if (battle.Count > 0 && protection.Count > 0)
            {
                source = UnityEngine.Random.value < EvenOdds ? battle : protection;
            }
            else
            {
                // With one half empty, the other is used without a coin flip.
                source = battle.Count > 0 ? battle : protection;
            }

            // Returns null only when there are no idols at all.
            if (source.Count == 0)
            {
                return null;
            }

            BiomeDef def = BiomeCatalog.Get(biome);

            if (TreasureMapsPlugin.MatchIdolTier.Value && def != null)
            {
                // Uses the same downward tier walk as ExpectedValue, but within the chosen half
                // only. If no tier matches, the pick falls through to a uniform draw from the
                // whole half.
                for (int tier = BiomeCatalog.EffectiveTier(def); tier >= 1; tier--)
                {
                    List<IdolInfo> matching = source.FindAll(delegate(IdolInfo info) { return info.Tier == tier; });

                    if (matching.Count > 0)
                    {
                        return matching[UnityEngine.Random.Range(0, matching.Count)].Prefab;
                    }
                }
            }

            return source[UnityEngine.Random.Range(0, source.Count)].Prefab;
        }
    }
}
