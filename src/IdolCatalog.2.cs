using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TreasureMaps
{
    internal static class IdolCatalog
    {
        /// <summary>
        /// One entry per idol prefab; an idol may be both battle and protection until a name check
        /// or override settles it.
        /// </summary>
        private sealed class IdolInfo
        {
            public GameObject Prefab;
            public bool Battle;
            public bool Protection;
            public int Tier;
        }

        /// <summary>
        /// Null means not built yet; Build fills it once and Clear resets it so the next Pick
        /// rebuilds.
        /// </summary>
        private static List<IdolInfo> idols;

        // Crafting material names mapped to a rough tier.
        private static readonly Dictionary<string, int> MaterialTiers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            {"Flint", 1}, {"LeatherScraps", 1}, {"DeerHide", 1},
            {"Bronze", 2}, {"Copper", 2}, {"Tin", 2}, {"TrollHide", 2}, {"RoundLog", 2},
            {"Iron", 3}, {"ElderBark", 3}, {"Chain", 3},
            {"Silver", 4}, {"WolfPelt", 4}, {"WolfFang", 4}, {"Obsidian", 4}, {"DragonTear", 4},
            {"BlackMetal", 5}, {"LinenThread", 5}, {"LoxPelt", 5}, {"Needle", 5},
            {"BlackMarble", 6}, {"Eitr", 6}, {"Carapace", 6}, {"ScaleHide", 6}, {"YggdrasilWood", 6}, {"Mandible", 6},
            {"Flametal", 7}, {"FlametalNew", 7}, {"AskHide", 7}, {"CharredBone", 7}, {"Grausten", 7}, {"MorgenSinew", 7},
            {"Bloodgold", 8}
        };

        internal static void Clear()
        {
            idols = null;
        }

        /// <summary>
        /// Lowercases and drops underscores, spaces and "$" so keyword checks match across prefab
        /// names and localization tokens.
        /// </summary>
        private static string Normalize(string value) => (value ?? "").ToLowerInvariant()
            .Replace("_", "").Replace(" ", "").Replace("$", "");

        private static string Text(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            return Normalize(prefab.name) + " " + (drop != null ? Normalize(drop.m_itemData.m_shared.m_name) : "");
        }

        private static bool IsProtectionGear(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Shoulder
                || type == ItemDrop.ItemData.ItemType.Shield
                || type == ItemDrop.ItemData.ItemType.Hands;
        }

        private static IdolInfo GetOrAdd(Dictionary<GameObject, IdolInfo> found, GameObject prefab)
        {
            if (!found.TryGetValue(prefab, out IdolInfo info))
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
            // Set before the database check, so a build without an ObjectDB stays empty until
            // Clear is called.
            idols = new List<IdolInfo>();
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }

            // Idols are the upgrade resources of recipes: the highest-tier other material
            // in the recipe names the tier, and whether the recipe makes protection gear
            // or something else names the variant.
            Dictionary<GameObject, IdolInfo> found = new Dictionary<GameObject, IdolInfo>();
            Dictionary<GameObject, int> tierByIdol = new Dictionary<GameObject, int>();
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_resources == null || recipe.m_item == null)
                {
                    continue;
                }
                int materialTier = 0;
                GameObject idol = null;
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement == null || requirement.m_resItem == null)
                    {
                        continue;
                    }
                    // The last upgrade resource in the recipe is taken as the idol; untiered
                    // materials leave the tier at 0.
                    if (requirement.m_upgraderResource)
                    {
                        idol = requirement.m_resItem.gameObject;
                    }
                    else if (MaterialTiers.TryGetValue(requirement.m_resItem.gameObject.name, out int tier))
                    {
                        materialTier = Mathf.Max(materialTier, tier);
                    }
                }
                if (idol == null)
                {
                    continue;
                }
                IdolInfo info = GetOrAdd(found, idol);
                if (IsProtectionGear(recipe.m_item.m_itemData.m_shared.m_itemType))
                {
                    info.Protection = true;
                }
                else
                {
                    info.Battle = true;
                }
                // Across several recipes the idol keeps the highest material tier, e.g. recipes at
                // tier 3 and 5 give 5.
                tierByIdol.TryGetValue(idol, out int best);
                tierByIdol[idol] = Mathf.Max(best, materialTier);
            }

            // Hand-made idols with battle/protection in the name, no upgrade recipe needed.
            foreach (GameObject prefab in db.m_items)
            {
                // Prefabs already found through recipes are skipped, so their recipe flags are not
                // widened by name words.
                if (prefab == null || found.ContainsKey(prefab))
                {
                    continue;
                }
                string text = Text(prefab);
                if (!text.Contains("idol"))
                {
                    continue;
                }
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

            // Name check wins over recipe guesses.
            foreach (IdolInfo info in found.Values)
            {
                string name = Text(info.Prefab);
                // "battle" is checked first, so a name holding both words counts as battle only.
                if (name.Contains("battle"))
                {
                    info.Battle = true;
                    info.Protection = false;
                }
                else if (name.Contains("protect"))
                {
                    info.Protection = true;
                    info.Battle = false;
                }
                info.Tier = TierFromName(name);
                // A tier in the name takes precedence; the recipe tier is used only when the name
                // gives none.
                if (info.Tier == 0)
                {
                    tierByIdol.TryGetValue(info.Prefab, out info.Tier);
                }
                idols.Add(info);
            }

            // Overrides run after detection and replace every idol of that variant, including ones
            // that were both.
            ApplyOverride(db, TreasureMapsPlugin.BattleIdols.Value, true);
            ApplyOverride(db, TreasureMapsPlugin.ProtectionIdols.Value, false);

            List<string> names = new List<string>();
            foreach (IdolInfo info in idols)
            {
                names.Add(info.Prefab.name + " (" + (info.Battle ? "battle" : "protection") + ", tier " + info.Tier + ")");
            }
            Debug.Log("[TreasureMaps] Idols found: " + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "(none)"));
        }

        private static void ApplyOverride(ObjectDB db, string raw, bool battle)
        {
            List<string> list = BiomeCatalog.SplitList(raw);
            if (list.Count == 0)
            {
                return;
            }
            // An idol that was both battle and protection is removed by either override.
            idols.RemoveAll(info => battle ? info.Battle : info.Protection);
            foreach (string name in list)
            {
                GameObject prefab = db.GetItemPrefab(name);
                if (prefab != null)
                {
                    idols.Add(new IdolInfo { Prefab = prefab, Battle = battle, Protection = !battle, Tier = TierFromName(Text(prefab)) });
                }
            }
        }

        private static int TierFromName(string text)
        {
            // Highest biome keyword found in the idol's name, 0 when the name doesn't say a tier.
            for (int i = BiomeCatalog.All.Count - 1; i >= 0; i--)
            {
                BiomeDef biome = BiomeCatalog.All[i];
                foreach (string keyword in biome.IdolKeywords)
                {
                    if (text.Contains(keyword))
                    {
                        return biome.Tier;
                    }
                }
            }
            return 0;
        }

        /// <summary>Picks a random idol prefab matching the biome, or null.</summary>
        internal static GameObject Pick(Heightmap.Biome biome)
        {
            Build();
            List<IdolInfo> battle = new List<IdolInfo>();
            List<IdolInfo> protection = new List<IdolInfo>();
            foreach (IdolInfo info in idols)
            {
                if (info.Battle)
                {
                    battle.Add(info);
                }
                if (info.Protection)
                {
                    protection.Add(info);
                }
            }
            List<IdolInfo> pool;
            if (battle.Count > 0 && protection.Count > 0)
            {
                // With both variants present, each is chosen half the time, regardless of how many
                // idols each has.
                pool = UnityEngine.Random.value < 0.5f ? battle : protection;
            }
            else
            {
                pool = battle.Count > 0 ? battle : protection;
            }
            if (pool.Count == 0)
            {
                return null;
            }

            BiomeDef def = BiomeCatalog.Get(biome);
            if (TreasureMapsPlugin.MatchIdolTier.Value && def != null)
            {
                // Match the idol to the map's tier, falling back down the tiers.
                int tier = BiomeCatalog.EffectiveTier(def);
                // Tiers are tried downward only; with nothing at or below the map tier, the pick
                // falls through to the whole pool.
                while (tier >= 1)
                {
                    List<IdolInfo> atTier = pool.FindAll(info => info.Tier == tier);
                    if (atTier.Count > 0)
                    {
                        return atTier[UnityEngine.Random.Range(0, atTier.Count)].Prefab;
                    }
                    tier--;
                }
            }
            return pool[UnityEngine.Random.Range(0, pool.Count)].Prefab;
        }
    }
}
