/*
 * Registers one key item per non-ocean biome, cloned from the crypt key once vanilla prefabs
 * exist. It also answers the other questions about those keys: which dungeon locations a biome
 * sends players to, what a key costs, which tier is rolled for the current key period, the star
 * range of a tier, and how to create a key item. Location lists come from config or from
 * auto-detection over the zone system, and excluded prefixes are filtered out. The tier travels on
 * the item as its quality, so Create and Tier(item) share the range 1 to 3. Detected lists are
 * cached per biome until ClearDetected empties the cache.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TreasureMaps
{
    // One key per land biome, cloned from the vanilla crypt key.
    internal static class DungeonKeys
    {
        /// <summary>
        /// Key prefab names are this prefix followed by the biome key. IsKey splits the name back
        /// apart on it.
        /// </summary>
        internal const string Prefix = "TM_DungeonKey_";
        private const string BasePrefab = "CryptKey";
        private const int KeyStackSize = 10;
        private const float KeyWeight = 0.2f;
        /// <summary>Round prices to a clean ten.</summary>
        private const int PriceRounding = 10;
        /// <summary>
        /// These four constants are mixed into the seed in Tier, so changing any of them changes
        /// every rolled tier.
        /// </summary>
        private const int PeriodMixer = 73856093;
        private const int BiomeMixer = 19349663;
        private const int KeySalt = 1540483477;
        private const int RollMixer = 40503;

        internal static void Register()
        {
            // Add runs when vanilla prefabs can be cloned.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
        }

        private static void Add()
        {
            // Unsubscribes first, so a later raise of the event does not register the keys a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Add;

            foreach (BiomeDef def in BiomeCatalog.All)
            {
                if (def.IsOcean) continue;
                try
                {
                    var item = new CustomItem(Prefix + def.Key, BasePrefab);
                    // A clone without an ItemDrop is skipped and never registered.
                    if (item.ItemDrop == null) continue;

                    ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                    shared.m_name = NameToken(def);
                    shared.m_description = "$tm_dkey_desc";
                    shared.m_maxStackSize = KeyStackSize;
                    // Quality carries the tier, so this cap matches the 1 to 3 range used by
                    // Create and Tier(item).
                    shared.m_maxQuality = 3;
                    shared.m_weight = KeyWeight;
                    shared.m_teleportable = true;
                    shared.m_questItem = false;

                    ItemManager.Instance.AddItem(item);
                }
                catch (System.Exception e)
                {
                    // An exception loses only that biome's key, and the loop carries on with the
                    // next biome.
                    TreasureMapsPlugin.Log.LogWarning("Could not add the " + def.Key + " dungeon key: " + e.Message);
                }
            }
        }

        internal static string NameToken(BiomeDef def) { return "$tm_dkey_" + def.Key.ToLowerInvariant(); }

        internal static bool IsKey(ItemDrop.ItemData item, out string biomeKey)
        {
            biomeKey = null;
            string prefab = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // Uses an ordinal, case-sensitive prefix test on the drop prefab's name. A null item,
            // or an item with no prefab, gives false with biomeKey null.
            if (prefab == null || !prefab.StartsWith(Prefix, System.StringComparison.Ordinal)) return false;
            // For a prefab named Prefix + X, the biome key is X, which Find can resolve.
            biomeKey = prefab.Substring(Prefix.Length);
            return true;
        }

        // ---------------- locations ----------------

        /// <summary>Is this biome sending anyone anywhere?</summary>
        internal static bool Offers(BiomeDef def)
        {
            // False for a null, ocean or disabled biome, and also when Prefixes returns nothing
            // after exclusions.
            return def != null && !def.IsOcean && def.Enabled.Value && Prefixes(def).Count > 0;
        }

        internal static List<string> Prefixes(BiomeDef def)
        {
            var result = new List<string>();
            if (def == null || def.DungeonLocations == null) return result;

            List<string> excluded = BiomeCatalog.SplitList(TreasureMapsPlugin.DungeonExcluded.Value);
            List<string> configured = BiomeCatalog.SplitList(def.DungeonLocations.Value);
            // Auto-detection fills in only when the configured list is empty and this biome's key
            // appears in the auto-detect list.
            if (configured.Count == 0 && AutoDetect(def)) configured = Detected(def);

            // The excluded list holds prefixes, not whole names.
            foreach (string location in configured)
            {
                bool isExcluded = false;
                foreach (string prefix in excluded)
                {
                    // Case-insensitive prefix match: an excluded entry "Crypt" drops both "Crypt2"
                    // and "Crypt3".
                    if (location.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) { isExcluded = true; break; }
                }
                if (!isExcluded) result.Add(location);
            }
            return result;
        }

        private static bool AutoDetect(BiomeDef def)
        {
            foreach (string key in BiomeCatalog.SplitList(TreasureMapsPlugin.DungeonAutoDetect.Value))
            {
                if (string.Equals(key, def.Key, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Read once per biome.
        private static readonly Dictionary<Heightmap.Biome, List<string>> detected = new Dictionary<Heightmap.Biome, List<string>>();

        private static List<string> Detected(BiomeDef def)
        {
            List<string> cached;
            // A cache hit returns the same list object every time. Prefixes only reads it.
            if (detected.TryGetValue(def.Biome, out cached)) return cached;

            var result = new List<string>();
            // Without a zone system, an empty list is returned but not cached, so a later call can
            // still detect locations.
            if (ZoneSystem.instance == null) return result;
            foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
            {
                if (location == null || !location.m_enable) continue;
                // The biome is a flags value, so any overlapping bit counts as a match.
                if ((location.m_biome & def.Biome) == 0) continue;
                string name = DungeonBuilder.LocationName(location);
                // Skips unnamed and duplicate names. Only locations that
                // DungeonBuilder.IsSkyDungeon accepts are kept.
                if (name.Length == 0 || result.Contains(name)) continue;
                if (!DungeonBuilder.IsSkyDungeon(location)) continue;
                result.Add(name);
            }
            // Cached even when empty, until ClearDetected runs.
            detected[def.Biome] = result;
            return result;
        }

        internal static void ClearDetected() { detected.Clear(); }

        // ---------------- price ----------------

        /// <summary>What a key to this biome costs at its currently rolled tier.</summary>
        internal static int Price(BiomeDef def)
        {
            return Price(def, Tier(def));
        }

        internal static int Price(BiomeDef def, int tier)
        {
            // Base price plus per-tier price times the biome's own tier, scaled by the key tier's
            // multiplier, rounded to the nearest ten and floored at zero. With base 100, per tier
            // 50, biome tier 2 and multiplier 1.5, the price is 300. A raw value of 233 with
            // multiplier 1 gives 23.3, which rounds to 23 and yields 230.
            float raw = TreasureMapsPlugin.DungeonBasePrice.Value + TreasureMapsPlugin.DungeonPricePerTier.Value * def.Tier;
            float multiplier = TierNumber(TreasureMapsPlugin.DungeonKeyTierPrices.Value, tier, 1f);
            return Mathf.Max(0, Mathf.RoundToInt(raw * multiplier / PriceRounding) * PriceRounding);
        }

        /// <summary>The number belonging to a tier in a comma separated list: index zero is tier one.</summary>
        private static float TierNumber(string list, int tier, float fallback)
        {
            string[] parts = (list ?? "").Split(',');
            // Tiers outside 1 to 3 are clamped, so tier 0 reads the first entry and tier 5 reads
            // the third. A missing entry returns the fallback: the list "1,1.5" asked for tier 3
            // gives the fallback.
            int index = Mathf.Clamp(tier, 1, 3) - 1;
            float value;
            // The invariant culture makes "1.5" parse the same way whatever the system locale is.
            if (index < parts.Length && float.TryParse(parts[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            return fallback;
        }

        // ---------------- tier ----------------

        /// <summary>
        /// The tier a key to this biome currently has, picked by the configured weights.
        ///
        /// <para>The pick is seeded from the current key period, the biome, the world's seed and the
        /// number of rolls, so everyone in the same world sees the same tier within a period.</para>
        /// </summary>
        internal static int Tier(BiomeDef def)
        {
            if (def == null) return 1;
            float[] weights = new float[3];
            float total = 0f;
            for (int i = 1; i <= 3; i++)
            {
                // Negative weights count as zero, and a missing or unparsable entry gives that
                // tier weight zero.
                weights[i - 1] = Mathf.Max(0f, TierNumber(TreasureMapsPlugin.DungeonKeyTierWeights.Value, i, 0f));
                total += weights[i - 1];
            }
            // When every weight is zero or less, tier 1 is returned.
            if (total <= 0f) return 1;

            int worldSeed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
            // Same period, biome, world seed and roll count always give the same seed, and so the
            // same tier. A change in KeyRolls or the period gives a new roll. Without a world
            // generator, the world seed term is 0.
            int hash = TreasureHuntManager.CurrentKeyPeriod() * PeriodMixer
                     ^ (int)def.Biome * BiomeMixer
                     ^ KeySalt
                     ^ worldSeed
                     ^ TreasureHuntManager.KeyRolls * RollMixer;
            // Walks the cumulative weights. With weights 60, 30, 10 and a draw of 0.7, pick starts
            // at 70. Subtracting 60 leaves 10, and subtracting 30 goes below zero, so the tier is
            // 2.
            double pick = new System.Random(hash).NextDouble() * total;
            for (int i = 1; i <= 3; i++)
            {
                pick -= weights[i - 1];
                if (pick < 0) return i;
            }
            // Reached only if pick is still at or above zero after all three subtractions.
            return 3;
        }

        internal static int Tier(ItemDrop.ItemData item)
        {
            if (item == null) return 1;
            // A null item counts as tier 1, and any quality outside 1 to 3 is clamped into that
            // range.
            return Mathf.Clamp(item.m_quality, 1, 3);
        }

        internal static readonly int TierKey = "TreasureMaps_DungeonTier".GetStableHashCode();

        // ---------------- crafting ----------------

        internal static void Stars(int tier, out int min, out int max)
        {
            // Tier 3 or above reads the tier-3 setting, tier 2 reads the tier-2 setting, and
            // anything lower reads the tier-1 setting.
            string text = tier >= 3 ? TreasureMapsPlugin.DungeonTier3Stars.Value
                        : tier > 1 ? TreasureMapsPlugin.DungeonTier2Stars.Value
                        : TreasureMapsPlugin.DungeonTier1Stars.Value;
            // The text is "min-max" or a single number. "3-5" gives 3 and 5, "4" gives 4 and 4,
            // and "5-2" is swapped to 2 and 5. An unparsable min becomes 0, an unparsable or
            // absent max copies min, and both end up floored at 0.
            string[] parts = (text ?? "").Split('-');

            int.TryParse(parts.Length >= 1 ? parts[0].Trim() : "", NumberStyles.Integer, CultureInfo.InvariantCulture, out min);
            if (parts.Length < 2 || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out max)) max = min;
            if (min > max) { int swap = min; min = max; max = swap; }
            min = Mathf.Max(0, min);
            max = Mathf.Max(0, max);
        }

        /// <summary>A single key of the given tier for this biome, or null when its prefab is missing.</summary>
        internal static ItemDrop.ItemData Create(BiomeDef def, int tier)
        {
            // Null when the definition, the object database or the key prefab is missing.
            GameObject prefab = def != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Prefix + def.Key) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;

            ItemDrop.ItemData item = drop.m_itemData.Clone();
            // Points the drop prefab back at the key prefab, so IsKey recognises the created item.
            // The stack is one and the tier goes into quality.
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_quality = Mathf.Clamp(tier, 1, 3);
            item.m_worldLevel = (byte)global::Game.m_worldLevel;
            return item;
        }

        internal static string TierText(int tier)
        {
            int min, max;
            Stars(tier, out min, out max);
            // Uses the single-value token when min equals max. Both tokens receive tier, min and
            // max as arguments.
            return Localization.instance.Localize(min == max ? "$tm_dkey_tier_one" : "$tm_dkey_tier", tier.ToString(), min.ToString(), max.ToString());
        }

        internal static BiomeDef Find(string key)
        {
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                // Case-insensitive linear scan over every biome. Returns null when no biome has
                // that key.
                if (string.Equals(def.Key, key, System.StringComparison.OrdinalIgnoreCase)) return def;
            }
            return null;
        }
    }
}
