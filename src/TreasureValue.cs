/*
 * Turns a biome and hunt kind into a map price by estimating the expected value of the treasure:
 * rolls from the biome's chest drop table, partly blended with other beaten biomes, plus coins,
 * configured valuables, metals, gems and idols. Item values come from ItemValue, which takes the
 * larger of an item's listed value, its costliest recipe (recursing through ingredients) and a
 * per-tier material value scaled by stack size. Results are memoized per biome and kind, per item
 * and tier, and in a lazily built item-to-home-tier map. Clear empties all three, and the estimate
 * cache also resets whenever the boss mask changes. WarmUp fills the caches one step per frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TreasureMaps
{
    internal static class TreasureValue
    {
        private const float Percent = 100f;
        private const int PriceRounding = 10;
        /// <summary>
        /// Multiplier for the estimate cache key; it keeps biome and kind apart as long as every
        /// kind value stays below 16.
        /// </summary>
        private const int KindsPerBiome = 16;
        private const float UnstackableValueMultiplier = 5f;
        private const float TypicalStackSize = 100f;
        /// <summary>
        /// Scarcity is 100 divided by the max stack size, held between 0.5 and 10, so a max stack
        /// of 50 doubles the material value and 999 halves it.
        /// </summary>
        private const float CommonestScarcity = 0.5f;
        private const float RarestScarcity = 10f;
        /// <summary>
        /// Recipe cost can raise a stackable item's value to at most three times its material
        /// value.
        /// </summary>
        private const float MostCraftedOverMaterial = 3f;

        private static readonly Dictionary<string, float> cache = new Dictionary<string, float>();
        /// <summary>
        /// Names whose value is being computed right now; meeting one again returns 0, which stops
        /// recipe cycles from recursing forever.
        /// </summary>
        private static readonly HashSet<string> visiting = new HashSet<string>();
        private static readonly Dictionary<int, float> estimates = new Dictionary<int, float>();
        /// <summary>
        /// -1 until the first Estimate, then the boss mask the cached estimates belong to.
        /// </summary>
        private static int estimatesMask = -1;
        /// <summary>
        /// Lowest chest-table tier per item name, built on first use and discarded by Clear.
        /// </summary>
        private static Dictionary<string, int> homeTiers;

        internal static void Clear()
        {
            estimates.Clear();
            estimatesMask = -1;
            cache.Clear();
            homeTiers = null;
        }

        /// <summary>
        /// Auto pricing also needs ObjectDB and ZNetScene; without them Price returns its fallback.
        /// </summary>
        internal static bool Active => TreasureMapsPlugin.Pricing.Value == TreasureMapsPlugin.PricingMode.Auto && ObjectDB.instance != null && ZNetScene.instance != null;

        /// <summary>
        /// Example: an estimate of 137 with a value multiplier of 1.5 gives 205.5, which rounds to
        /// 21 tens, 210, before the configured minimum applies. Bounty maps and estimates of zero
        /// or less keep the fallback.
        /// </summary>
        internal static int Price(BiomeDef def, HuntKind kind, int fallback)
        {
            if (!Active || kind == HuntKind.Bounty) return fallback;
            float estimate = Estimate(def, kind);
            if (estimate <= 0f) return fallback;
            float price = estimate * TreasureMapsPlugin.PriceValueMultiplier.Value;
            if (kind == HuntKind.Shipwreck) price *= TreasureMapsPlugin.ShipwreckPriceMultiplier.Value;
            int rounded = Mathf.RoundToInt(price / PriceRounding) * PriceRounding;
            return Mathf.Max(TreasureMapsPlugin.MinimumMapPrice.Value, rounded);
        }

        internal static float Estimate(BiomeDef def, HuntKind kind)
        {
            if (def == null) return 0f;
            // A changed boss mask drops every cached estimate so each is recomputed under the new
            // mask.
            int mask = BiomeCatalog.BossMask();
            if (mask != estimatesMask)
            {
                estimates.Clear();
                estimatesMask = mask;
            }
            // For example, a biome value of 4 and a kind value of 2 give key 66.
            int key = (int)def.Biome * KindsPerBiome + (int)kind;
            if (estimates.TryGetValue(key, out float known)) return known;
            float value = Calculate(def, kind);
            estimates[key] = value;
            return value;
        }

        private static float Calculate(BiomeDef def, HuntKind kind)
        {
            Heightmap.Biome biome = def.Biome;
            Heightmap.Biome lootBiome = BiomeCatalog.LootBiome(biome);
            int tier = BiomeCatalog.EffectiveTier(def);
            switch (kind)
            {
                case HuntKind.Guardian:
                    // The guardian bonus only scales coins, valuables and metals inside
                    // BonusValue; the table gets more rolls instead, e.g. 2 extra chest rolls plus
                    // 3 guardian rolls plus the base roll make 6.
                    float bonus = 1f + TreasureMapsPlugin.GuardianChestValueBonus.Value / Percent;
                    int rolls = TreasureMapsPlugin.ChestExtraLootRolls.Value + TreasureMapsPlugin.GuardianChestLootRolls.Value + 1;
                    return TableValue(lootBiome, tier, rolls) + BonusValue(biome, tier, TreasureMapsPlugin.GuardianIdolChance.Value, bonus);
                case HuntKind.Fishing:
                    return TableValue(lootBiome, tier, TreasureMapsPlugin.FishingLootRolls.Value) + BonusValue(biome, tier, TreasureMapsPlugin.FishingIdolChance.Value, 1f);
                case HuntKind.Shipwreck:
                    return TableValue(lootBiome, tier, TreasureMapsPlugin.ShipwreckLootRolls.Value) + BonusValue(biome, tier, TreasureMapsPlugin.ChestIdolChance.Value, 1f);
                case HuntKind.Bounty:
                    return 0f;
                default:
                    return TableValue(lootBiome, tier, TreasureMapsPlugin.ChestExtraLootRolls.Value + 1) + BonusValue(biome, tier, TreasureMapsPlugin.ChestIdolChance.Value, 1f);
            }
        }

        /// <summary>
        /// Each roll draws from the home biome or, with OtherBiomeChance percent, from the average
        /// of the other beaten biomes: home 40, others 20 and a 25% chance give 0.75*40 + 0.25*20 =
        /// 35 per roll, 105 for 3 rolls. Ocean or unknown biomes, or no other beaten biome, use the
        /// home value alone.
        /// </summary>
        private static float TableValue(Heightmap.Biome biome, int tier, int rolls)
        {
            if (rolls <= 0) return 0f;
            float home = RollValue(biome, tier);
            BiomeDef def = BiomeCatalog.Get(biome);
            List<Heightmap.Biome> others = def != null && !def.IsOcean ? BiomeCatalog.BeatenBiomesBesides(biome) : new List<Heightmap.Biome>();
            if (others.Count == 0) return rolls * home;
            float other = 0f;
            foreach (Heightmap.Biome otherBiome in others)
            {
                BiomeDef otherDef = BiomeCatalog.Get(otherBiome);
                // Other biomes are valued at their own tier, or at the home tier when their
                // definition is unknown.
                other += RollValue(otherBiome, otherDef != null ? otherDef.Tier : tier);
            }
            other /= others.Count;
            float chance = Mathf.Clamp01(TreasureMapsPlugin.OtherBiomeChance.Value / Percent);
            return rolls * ((1f - chance) * home + chance * other);
        }

        /// <summary>
        /// Expected value of one pass over the table: clamped drop chance times average drop count
        /// times the weight-averaged stack value.
        /// </summary>
        private static float RollValue(Heightmap.Biome biome, int tier)
        {
            DropTable table = BiomeCatalog.GetChestLootTable(biome);
            if (table == null || table.m_drops == null || table.m_drops.Count == 0) return 0f;
            float totalWeight = 0f;
            // Negative weights count as 0, while entries with no item still add their weight and
            // so dilute the average like empty results.
            foreach (DropTable.DropData drop in table.m_drops) totalWeight += Mathf.Max(0f, drop.m_weight);
            if (totalWeight <= 0f) return 0f;
            float perDrop = 0f;
            foreach (DropTable.DropData drop in table.m_drops)
            {
                if (drop.m_item == null || drop.m_weight <= 0f) continue;
                float stack = (drop.m_stackMin + drop.m_stackMax) / 2f;
                perDrop += drop.m_weight / totalWeight * stack * ItemValue(drop.m_item, tier);
            }
            float drops = (table.m_dropMin + table.m_dropMax) / 2f;
            // With one-of-each the count cannot exceed the number of entries, e.g. a 2 to 4 range
            // (average 3) over 2 entries counts as 2.
            if (table.m_oneOfEach) drops = Mathf.Min(drops, (float)table.m_drops.Count);
            return Mathf.Clamp01(table.m_dropChance) * drops * perDrop;
        }

        private static float BonusValue(Heightmap.Biome biome, int tier, float idolChance, float multiplier)
        {
            float value = 0f;
            // Min and max are averaged whichever way round they are configured.
            float coins = (Mathf.Min(TreasureMapsPlugin.CoinsMin.Value, TreasureMapsPlugin.CoinsMax.Value) + Mathf.Max(TreasureMapsPlugin.CoinsMin.Value, TreasureMapsPlugin.CoinsMax.Value)) / 2f;
            // Coin value grows linearly with tier: tier 1 keeps the base, tier 3 with a multiplier
            // of 0.5 doubles it.
            value += coins * (1f + TreasureMapsPlugin.CoinsTierMultiplier.Value * (tier - 1)) * multiplier;

            float valuablesScale = 1f + TreasureMapsPlugin.ValuablesTierMultiplier.Value * (tier - 1);
            // Entries are name:count or name:min:max; entries with an unreadable number or an
            // unknown prefab add nothing.
            foreach (string entry in BiomeCatalog.SplitList(TreasureMapsPlugin.Valuables.Value))
            {
                string[] parts = entry.Split(':');
                if (parts.Length < 2) continue;
                int min, max;
                if (parts.Length == 2)
                {
                    if (!int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out max)) continue;
                    min = max;
                }
                else if (!int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out min)
                    || !int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out max)) continue;
                GameObject item = ObjectDB.instance.GetItemPrefab(parts[0].Trim());
                if (item != null) value += (min + max) / 2f * valuablesScale * multiplier * ItemValue(item, tier);
            }

            BiomeDef lootDef = BiomeCatalog.Get(BiomeCatalog.LootBiome(biome));
            List<string> metals = BiomeCatalog.SplitList(lootDef != null && lootDef.Metals != null ? lootDef.Metals.Value : "");
            // Metals are averaged only over names that resolve to prefabs, so unknown names
            // neither add value nor lower the average.
            if (metals.Count > 0)
            {
                float metalValue = 0f;
                int found = 0;
                foreach (string metal in metals)
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(metal);
                    if (item == null) continue;
                    metalValue += ItemValue(item, tier);
                    found++;
                }
                if (found > 0)
                {
                    float amount = (TreasureMapsPlugin.MetalMin.Value + TreasureMapsPlugin.MetalMax.Value) / 2f * multiplier;
                    value += Mathf.Clamp01(TreasureMapsPlugin.MetalChance.Value / Percent) * amount * metalValue / found;
                }
            }

            if (TreasureMapsPlugin.GemsEnabled.Value && GemCatalog.Available)
            {
                float gemChance = Mathf.Clamp01(TreasureMapsPlugin.GemChance.Value / Percent);
                // At least one gem roll counts even if GemRolls is 0 or less. Gems and idols are
                // not scaled by the multiplier.
                value += gemChance * Mathf.Max(1, TreasureMapsPlugin.GemRolls.Value) * GemCatalog.ExpectedValue(tier, gem => ItemValue(gem, tier));
            }
            value += Mathf.Clamp01(idolChance / Percent) * IdolCatalog.ExpectedValue(biome, idol => ItemValue(idol, tier));
            return value;
        }

        /// <summary>
        /// The finally block clears the visiting mark even if Compute throws, so one failure does
        /// not leave the item valued at 0 from then on.
        /// </summary>
        internal static float ItemValue(GameObject prefab, int tier)
        {
            if (prefab == null) return 0f;
            string key = prefab.name + "@" + tier.ToString();
            if (cache.TryGetValue(key, out float known)) return known;
            if (!visiting.Add(prefab.name)) return 0f;
            float value;
            try { value = Compute(prefab, tier); }
            finally { visiting.Remove(prefab.name); }
            cache[key] = value;
            return value;
        }

        /// <summary>
        /// Values an item at its home tier, so the tier argument only matters for items in no chest
        /// table or material list. A stackable item with unit value 5 and max stack 50 has material
        /// 10; a recipe worth 45 is capped at 30, so with no listed value the result is 30.
        /// Unstackable items take the larger of listed and recipe value, or five unit values when
        /// both are 0.
        /// </summary>
        private static float Compute(GameObject prefab, int tier)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return 0f;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Fixed at 1, matching BonusValue, which adds coin counts directly as value.
            if (prefab.name == "Coins") return 1f;
            float listed = shared.m_value > 0 ? shared.m_value : 0f;
            int homeTier = HomeTier(prefab.name, tier);
            float crafted = RecipeValue(prefab, shared, homeTier);
            if (shared.m_maxStackSize <= 1)
            {
                if (crafted > 0f || listed > 0f) return Mathf.Max(listed, crafted);
                return UnitValue(homeTier) * UnstackableValueMultiplier;
            }
            float scarcity = Mathf.Clamp(TypicalStackSize / shared.m_maxStackSize, CommonestScarcity, RarestScarcity);
            float material = UnitValue(homeTier) * scarcity;
            return Mathf.Max(listed, Mathf.Max(material, Mathf.Min(crafted, material * MostCraftedOverMaterial)));
        }

        /// <summary>
        /// Takes the most expensive recipe producing this item, matched by shared data or prefab
        /// name; upgrade-only and non-positive requirements are skipped and cost is divided by the
        /// output amount, e.g. 2 of a 5-value item plus 1 of a 10-value item making 2 units gives
        /// 10 each.
        /// </summary>
        private static float RecipeValue(GameObject prefab, ItemDrop.ItemData.SharedData shared, int tier)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return 0f;
            float best = 0f;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_resources == null || recipe.m_item.m_itemData == null) continue;
                if (recipe.m_item.m_itemData.m_shared != shared && recipe.m_item.gameObject.name != prefab.name) continue;
                float cost = 0f;
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement == null || requirement.m_resItem == null || requirement.m_upgraderResource || requirement.m_amount <= 0) continue;
                    cost += requirement.m_amount * ItemValue(requirement.m_resItem.gameObject, tier);
                }
                cost /= Mathf.Max(1, recipe.m_amount);
                best = Mathf.Max(best, cost);
            }
            return best;
        }

        /// <summary>
        /// IdolCatalog material tiers win; otherwise the lowest tier of any non-ocean biome whose
        /// chest table drops the item, else the fallback.
        /// </summary>
        private static int HomeTier(string name, int fallback)
        {
            if (IdolCatalog.MaterialTiers.TryGetValue(name, out int materialTier)) return materialTier;
            if (homeTiers == null)
            {
                homeTiers = new Dictionary<string, int>();
                foreach (BiomeDef def in BiomeCatalog.All)
                {
                    if (def.IsOcean) continue;
                    DropTable table = BiomeCatalog.GetChestLootTable(def.Biome);
                    if (table == null || table.m_drops == null) continue;
                    foreach (DropTable.DropData drop in table.m_drops)
                    {
                        if (drop.m_item == null) continue;
                        string itemName = drop.m_item.name;
                        if (!homeTiers.TryGetValue(itemName, out int existing) || def.Tier < existing)
                            homeTiers[itemName] = def.Tier;
                    }
                }
            }
            return homeTiers.TryGetValue(name, out int tier) ? tier : fallback;
        }

        /// <summary>
        /// Reads MaterialValuePerTier as a list indexed by tier clamped to its ends: with "1,2,4",
        /// tier 0 reads 1 and tier 5 reads 4. An empty list or unreadable entry gives 1, and a
        /// negative entry gives 0.
        /// </summary>
        private static float UnitValue(int tier)
        {
            List<string> values = BiomeCatalog.SplitList(TreasureMapsPlugin.MaterialValuePerTier.Value);
            if (values.Count == 0) return 1f;
            int index = Mathf.Clamp(tier, 1, values.Count) - 1;
            if (!float.TryParse(values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return 1f;
            return Mathf.Max(0f, value);
        }

        /// <summary>
        /// Coroutine that spreads price and key-offer computation over frames, one hunt kind or key
        /// offer per frame after a first skipped frame. It stops once ObjectDB or ZNetScene is
        /// gone, skips disabled biomes and discards exceptions so one failing entry does not end
        /// the warm-up.
        /// </summary>
        internal static IEnumerator WarmUp()
        {
            yield return null;
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                if (ObjectDB.instance == null || ZNetScene.instance == null) break;
                if (!def.Enabled.Value) continue;
                foreach (HuntKind kind in def.Kinds)
                {
                    try { BiomeCatalog.PriceOf(def, kind); }
                    catch (Exception) { }
                    yield return null;
                }
                try { DungeonKeys.Offers(def); }
                catch (Exception) { }
                yield return null;
            }
        }
    }
}
