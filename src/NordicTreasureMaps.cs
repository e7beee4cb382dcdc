/*
 * Estimates the coin worth of each biome's treasure hunts so map prices can follow it, handles
 * buying extra bounty stars, and turns the shared hunt list and trading periods into text and
 * back. Price calls Estimate, which caches one number per biome and hunt kind, and fills it
 * through Calculate from TableValue (chest table rolls) and BonusValue (coins, valuables, metals,
 * gems, idols). Both end in ItemValue, which caches a per-item, per-tier value and may recurse
 * through recipes. BountyStars keeps its purchased star count in the local player's custom data.
 * Hunt and SharedState write pipe-, comma- and line-separated text that their Deserialize and
 * Parse methods read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TreasureMaps
{
    // ------------------------------------------------------------------------
    // TreasureValue: every map price derives from what a hunt is worth.
    //
    // For each biome and hunt kind the estimate turns the chest loot table and
    // the bonus loot (coins, valuables, metals, gems, idols) into expected coin
    // value: chance, average size of the stack, and what one unit of that item
    // is worth.
    //
    // Item value is the larger of the sell price and what the item is crafted
    // from, with the configured material value of the item's home tier as the
    // floor.
    // ------------------------------------------------------------------------
    internal static class TreasureValue
    {
        /// <summary>
        /// Config chances and bonuses are given in percent; dividing by this turns them into
        /// fractions.
        /// </summary>
        private const float Percent = 100f;
        /// <summary>
        /// Prices come out as multiples of this step.
        /// </summary>
        private const int PriceRounding = 10;   // keep prices tidy
        /// <summary>
        /// Slot key for the estimates dictionary; a hunt kind's value must stay below 16 or slots
        /// of neighbouring biomes would collide.
        /// </summary>
        private const int KindsPerBiome = 16;   // estimateMask = biome * 16 + HuntKind

        /// <summary>
        /// Per-item unit values keyed "prefabName@tier"; kept until Clear runs.
        /// </summary>
        private static readonly Dictionary<string, float> cache = new Dictionary<string, float>();
        /// <summary>
        /// Names of items whose value is being computed right now, so a recipe that leads back to
        /// one of them ends the recursion instead of looping.
        /// </summary>
        private static readonly HashSet<string> visiting = new HashSet<string>();

        // One number per (biome, hunt kind): the DropTable marshalling then
        // runs once per kind instead of on every price and hover lookup.
        private static readonly Dictionary<int, float> estimates = new Dictionary<int, float>();
        /// <summary>
        /// BossMask value the estimates were computed under; -1 matches no mask, so the first
        /// Estimate call after Clear starts from an empty cache.
        /// </summary>
        private static int estimatesMask = -1;

        // Unstackable items without a sell price or recipe are worth this many
        // times one unit of material of their home tier.
        private const float UnstackableValueMultiplier = 5f;

        // Scarcity of a stackable item is this stack size over its maximum
        // stack size, kept between the commonest and rarest bounds.
        private const float TypicalStackSize = 100f;
        /// <summary>
        /// With a typical stack of 100, an item that stacks to 200 or more counts as half a unit of
        /// material.
        /// </summary>
        private const float CommonestScarcity = 0.5f;
        /// <summary>
        /// Items that stack to 10 or fewer count as ten units of material.
        /// </summary>
        private const float RarestScarcity = 10f;

        // A stackable item's recipe value counts at most this many times its
        // material estimate.
        private const float MostCraftedOverMaterial = 3f;

        /// <summary>
        /// Lowest chest-table tier each item name appears in; built on first use by HomeTier and
        /// dropped by Clear.
        /// </summary>
        private static Dictionary<string, int> homeTiers;

        /// <summary>
        /// Drops every cached value, so the next Estimate, ItemValue and HomeTier calls rebuild
        /// from the current ObjectDB, recipes and config.
        /// </summary>
        internal static void Clear()
        {
            cache.Clear();
            estimates.Clear();
            estimatesMask = -1;
            homeTiers = null;
        }

        internal static bool Active
        {
            get
            {
                // Estimates are only made in Auto pricing mode and once both the object database
                // and the scene exist, because item prefabs and recipes are read from them.
                return TreasureMapsPlugin.Pricing.Value == TreasureMapsPlugin.PricingMode.Auto
                    && ObjectDB.instance != null && ZNetScene.instance != null;
            }
        }

        /// <summary>
        /// Map price for one hunt in a biome. Falls back to the fixed config
        /// price when the estimate or the game isn't available, and never goes
        /// below the configured floor.
        /// </summary>
        internal static int Price(BiomeDef def, HuntKind kind, int fallback)
        {
            // Bounty maps never use the estimate; their Calculate case is 0, which would fall back
            // here anyway.
            if (!Active || kind == HuntKind.Bounty)
            {
                return fallback;
            }

            float value = Estimate(def, kind);
            // A biome whose tables and bonuses are all empty or unpriced estimates 0 and keeps the
            // fixed config price.
            if (value <= 0f)
            {
                return fallback;
            }

            float result = value * TreasureMapsPlugin.PriceValueMultiplier.Value;
            if (kind == HuntKind.Shipwreck)
            {
                result *= TreasureMapsPlugin.ShipwreckPriceMultiplier.Value;
            }
            // Rounds to the nearest 10: a result of 347 becomes 34.7, rounds to 35 and returns
            // 350.
            int rounded = Mathf.RoundToInt(result / PriceRounding) * PriceRounding;
            // MinimumMapPrice is the floor even when the rounded estimate is smaller.
            return Mathf.Max(TreasureMapsPlugin.MinimumMapPrice.Value, rounded);
        }

        /// <summary>Expected coin value of the loot for one biome and hunt kind.</summary>
        internal static float Estimate(BiomeDef def, HuntKind kind)
        {
            // Callers without a biome definition get 0, which Price turns into the fallback.
            if (def == null)
            {
                return 0f;
            }

            int mask = BiomeCatalog.BossMask();
            // A different BossMask value invalidates every slot, because table values mix in other
            // beaten biomes and tiers come from BiomeCatalog.
            if (mask != estimatesMask)
            {
                estimates.Clear();
                estimatesMask = mask;
            }

            // For example a biome value of 4 and hunt kind 2 give slot 66.
            int slot = (int)def.Biome * KindsPerBiome + (int)kind;
            float cached;
            // A cached 0 is returned as is, so a biome without loot is not recomputed on every
            // lookup.
            if (estimates.TryGetValue(slot, out cached))
            {
                return cached;
            }

            float value = Calculate(def, kind);
            estimates[slot] = value;
            return value;
        }

        /// <summary>Table rolls plus bonus loot for the given hunt kind.</summary>
        private static float Calculate(BiomeDef def, HuntKind kind)
        {
            // Table rolls read the loot biome's chest table, while coin, valuable and idol bonuses
            // are keyed by the hunt's own biome.
            Heightmap.Biome biome = def.Biome;
            Heightmap.Biome lootBiome = BiomeCatalog.LootBiome(biome);
            int tier = BiomeCatalog.EffectiveTier(def);
            switch (kind)
            {
                case HuntKind.Guardian:
                    // The guardian bonus scales only the bonus loot, not the table rolls; a bonus
                    // of 50 gives 1.5.
                    float multiplier = 1f + TreasureMapsPlugin.GuardianChestValueBonus.Value / Percent;
                    // One base roll plus the extra chest rolls plus the guardian's own rolls, for
                    // example 1 + 1 + 2 = 4.
                    int rolls = TreasureMapsPlugin.ChestExtraLootRolls.Value + TreasureMapsPlugin.GuardianChestLootRolls.Value + 1;
                    return TableValue(lootBiome, tier, rolls)
                        + BonusValue(biome, tier, TreasureMapsPlugin.GuardianIdolChance.Value, multiplier);
                case HuntKind.Fishing:
                    return TableValue(lootBiome, tier, TreasureMapsPlugin.FishingLootRolls.Value)
                        + BonusValue(biome, tier, TreasureMapsPlugin.FishingIdolChance.Value, 1f);
                case HuntKind.Shipwreck:
                    return TableValue(lootBiome, tier, TreasureMapsPlugin.ShipwreckLootRolls.Value)
                        + BonusValue(biome, tier, TreasureMapsPlugin.ChestIdolChance.Value, 1f);
                case HuntKind.Bounty:
                    // Bounties pay a reward instead of loot, so they have no loot value.
                    return 0f;
                default:
                    // Plain chests, and any kind not listed above, get one base roll plus the
                    // configured extra rolls.
                    return TableValue(lootBiome, tier, TreasureMapsPlugin.ChestExtraLootRolls.Value + 1)
                        + BonusValue(biome, tier, TreasureMapsPlugin.ChestIdolChance.Value, 1f);
            }
        }

        /// <summary>
        /// Expected roll value for some number of rolls, counting the chance a
        /// roll lands on another beaten biome's table instead.
        /// </summary>
        private static float TableValue(Heightmap.Biome biome, int tier, int rolls)
        {
            // Zero or negative rolls from config add nothing instead of a negative value.
            if (rolls <= 0)
            {
                return 0f;
            }

            float own = RollValue(biome, tier);
            BiomeDef def = BiomeCatalog.Get(biome);
            // Oceans and biomes without a definition never mix in other tables; every roll uses
            // the biome's own table.
            List<Heightmap.Biome> others = def != null && !def.IsOcean
                ? BiomeCatalog.BeatenBiomesBesides(biome)
                : new List<Heightmap.Biome>();
            if (others.Count == 0)
            {
                // With no other beaten biome every roll lands on the own table.
                return rolls * own;
            }

            float othersAverage = 0f;
            foreach (Heightmap.Biome other in others)
            {
                BiomeDef otherDef = BiomeCatalog.Get(other);
                // Each other biome is valued at its own tier; the caller's tier is used only when
                // that biome has no definition.
                othersAverage += RollValue(other, otherDef != null ? otherDef.Tier : tier);
            }
            // A plain average, so every other beaten biome is equally likely.
            othersAverage /= others.Count;

            float chance = Mathf.Clamp01(TreasureMapsPlugin.OtherBiomeChance.Value / Percent);
            // Example: own roll 100, others average 60, OtherBiomeChance 20 gives 0.8 × 100 + 0.2
            // × 60 = 92 per roll, so 2 rolls make 184.
            return rolls * ((1f - chance) * own + chance * othersAverage);
        }

        /// <summary>Expected coin value of one roll on a biome's chest loot table.</summary>
        private static float RollValue(Heightmap.Biome biome, int tier)
        {
            DropTable table = BiomeCatalog.GetChestLootTable(biome);
            // A missing or empty table is worth nothing.
            if (table == null || table.m_drops == null || table.m_drops.Count == 0)
            {
                return 0f;
            }

            float weightSum = 0f;
            foreach (DropTable.DropData drop in table.m_drops)
            {
                // Negative weights count as zero so they can't lower the total.
                weightSum += Mathf.Max(0f, drop.m_weight);
            }
            // If every weight is zero or below there is no chance to split, and dividing by zero
            // is avoided.
            if (weightSum <= 0f)
            {
                return 0f;
            }

            // Weight is the chance a drop is of that item; the average stack
            // size turns item value into coins.
            float perDrop = 0f;
            foreach (DropTable.DropData drop in table.m_drops)
            {
                // Entries without an item or with no weight are skipped here but still counted in
                // m_drops.Count for the one-of-each cap below.
                if (drop.m_item == null || drop.m_weight <= 0f)
                {
                    continue;
                }
                // Min 2 and max 5 give an average stack of 3.5.
                float averageStack = (drop.m_stackMin + drop.m_stackMax) / 2f;
                // Weights 3 and 1 give shares of 0.75 and 0.25 of each drop.
                perDrop += drop.m_weight / weightSum * averageStack * ItemValue(drop.m_item, tier);
            }

            // A table dropping 1 to 3 items averages 2 drops.
            float averageDrops = (table.m_dropMin + table.m_dropMax) / 2f;
            if (table.m_oneOfEach)
            {
                // A one-of-each table can't drop more items than it has entries.
                averageDrops = Mathf.Min(averageDrops, table.m_drops.Count);
            }
            // The drop chance is clamped to between 0 and 1, so a misconfigured chance can't push
            // the value beyond certainty.
            return Mathf.Clamp01(table.m_dropChance) * averageDrops * perDrop;
        }

        /// <summary>
        /// Expected coin value of the parts of a roll the loot table never names:
        /// coins, valuables, metal, gems and a chance of a biome idol. Each hunt
        /// kind passes its own idol chance and reward multiplier.
        /// </summary>
        private static float BonusValue(Heightmap.Biome biome, int tier, float idolChance,
            float multiplier)
        {
            // Every bonus part below is an expected value and they are summed; none of them
            // depends on the table rolls.
            float value = 0f;

            // Taking min and max first keeps the average right when CoinsMin and CoinsMax are
            // swapped in config; 10 and 30 give 20.
            float coins = (Mathf.Min(TreasureMapsPlugin.CoinsMin.Value, TreasureMapsPlugin.CoinsMax.Value)
                + Mathf.Max(TreasureMapsPlugin.CoinsMin.Value, TreasureMapsPlugin.CoinsMax.Value)) / 2f;
            // Tier 1 gets no tier scaling; at tier 3 with a multiplier of 0.5 coins are doubled (1
            // + 0.5 × 2).
            value += coins * (1f + TreasureMapsPlugin.CoinsTierMultiplier.Value * (tier - 1)) * multiplier;

            float valuableMultiplier = 1f + TreasureMapsPlugin.ValuablesTierMultiplier.Value * (tier - 1);
            // Each entry is "name:amount" or "name:low:high"; "Name:2:4" averages 3 units.
            foreach (string raw in BiomeCatalog.SplitList(TreasureMapsPlugin.Valuables.Value))
            {
                string[] parts = raw.Split(':');
                // An entry without a colon is skipped.
                if (parts.Length < 2)
                {
                    continue;
                }

                int low;
                int high;
                if (parts.Length == 2)
                {
                    // A single number stands for both low and high; an unreadable number skips the
                    // entry.
                    if (!int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out high))
                    {
                        continue;
                    }
                    low = high;
                }
                else if (!int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out low)
                    || !int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out high))
                {
                    continue;
                }

                // Names that aren't item prefabs add nothing.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(parts[0].Trim());
                if (prefab != null)
                {
                    value += (low + high) / 2f * valuableMultiplier * multiplier * ItemValue(prefab, tier);
                }
            }

            // Metals come from the loot biome's Metals setting; a missing definition or setting
            // yields an empty list and no metal value.
            List<string> metals = BiomeCatalog.SplitList(BiomeCatalog.Get(BiomeCatalog.LootBiome(biome)) != null
                && BiomeCatalog.Get(BiomeCatalog.LootBiome(biome)).Metals != null
                    ? BiomeCatalog.Get(BiomeCatalog.LootBiome(biome)).Metals.Value : "");
            if (metals.Count > 0)
            {
                float metalValue = 0f;
                int found = 0;
                foreach (string metal in metals)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(metal);
                    if (prefab != null)
                    {
                        metalValue += ItemValue(prefab, tier);
                        found++;
                    }
                }
                // Metal value is averaged only over names that resolved to prefabs, so one unknown
                // name does not drag the average down.
                if (found > 0)
                {
                    // The hunt's multiplier scales the amount of metal, not its chance.
                    float amount = (TreasureMapsPlugin.MetalMin.Value + TreasureMapsPlugin.MetalMax.Value) / 2f * multiplier;
                    // Example: chance 50, amount 4 and two metals worth 10 and 20 give 0.5 × 4 ×
                    // 15 = 30.
                    value += Mathf.Clamp01(TreasureMapsPlugin.MetalChance.Value / Percent) * amount * metalValue / found;
                }
            }

            // Gems count only when enabled in config and when GemCatalog reports them available.
            if (TreasureMapsPlugin.GemsEnabled.Value && GemCatalog.Available)
            {
                float gemChance = Mathf.Clamp01(TreasureMapsPlugin.GemChance.Value / Percent);
                // At least one gem roll is counted even if GemRolls is set to zero or below.
                value += gemChance * Mathf.Max(1, TreasureMapsPlugin.GemRolls.Value)
                    * GemCatalog.ExpectedValue(tier, gem => ItemValue(gem, tier));
            }

            // The idol chance is clamped to between 0 and 1, and the expected idol value is taken
            // over the biome's idols, each priced at the hunt's tier.
            value += Mathf.Clamp01(idolChance / Percent) * IdolCatalog.ExpectedValue(biome, idol => ItemValue(idol, tier));
            return value;
        }

        /// <summary>
        /// Coin value of one unit of an item: its sell price or what it is
        /// crafted from, with the material value of its tier as the floor.
        /// </summary>
        internal static float ItemValue(GameObject prefab, int tier)
        {
            // A missing prefab is worth nothing and is not cached.
            if (prefab == null)
            {
                return 0f;
            }

            // Unit value varies by tier, so the cache is per (item, tier).
            string key = prefab.name + "@" + tier;
            float cached;
            if (cache.TryGetValue(key, out cached))
            {
                return cached;
            }
            // Add fails when this item is already on the recursion path, so a recipe that uses its
            // own product contributes 0 for that ingredient.
            if (!visiting.Add(prefab.name))
            {
                // Circular recipe: this material counts as nothing.
                return 0f;
            }

            float value;
            // The finally block removes the name even if Compute throws, otherwise the item would
            // count as circular on every later lookup.
            try
            {
                value = Compute(prefab, tier);
            }
            finally
            {
                visiting.Remove(prefab.name);
            }
            // Values are cached as computed, including those that had a circular ingredient cut to
            // 0 along the way.
            cache[key] = value;
            return value;
        }

        /// <summary>
        /// Turns one item into coins: coins are worth exactly 1, single items take the larger of
        /// sell price and recipe, and stackables start from their home tier's material value.
        /// </summary>
        private static float Compute(GameObject prefab, int tier)
        {
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            // Prefabs that aren't items, or lack shared item data, are worth nothing.
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return 0f;
            }

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (prefab.name == "Coins")
            {
                return 1f;
            }

            // A sell value of zero or below counts as no sell price.
            float sell = shared.m_value > 0 ? shared.m_value : 0f;
            // Valuation uses the item's home tier, not the hunt's tier; the hunt tier only fills
            // in when the item has no home tier.
            int home = HomeTier(prefab.name, tier);
            float recipe = RecipeValue(prefab, shared, home);

            if (shared.m_maxStackSize <= 1)
            {
                // A single (gear, shields, trophies): the larger of its sell
                // price and its recipe, else a multiple of the material value.
                if (recipe > 0f || sell > 0f)
                {
                    return Mathf.Max(sell, recipe);
                }
                // With a material value of 4 per unit, such an item is worth 20.
                return UnitValue(home) * UnstackableValueMultiplier;
            }

            // Stackable loot: the material value scaled by how scarce a small
            // maximum stack makes it, raised by the recipe up to a cap, and
            // never below the sell price.
            float scarcity = Mathf.Clamp(TypicalStackSize / shared.m_maxStackSize, CommonestScarcity, RarestScarcity);
            float estimate = UnitValue(home) * scarcity;
            // Example: material 4 and scarcity 2 give an estimate of 8; a recipe worth 30 is
            // capped at 24, so with a sell price of 5 the item is worth 24.
            return Mathf.Max(sell, Mathf.Max(estimate, Mathf.Min(recipe, estimate * MostCraftedOverMaterial)));
        }

        /// <summary>
        /// Value of the materials one unit is crafted from: the dearest recipe
        /// that makes it, per unit made. Upgrade materials never count.
        /// </summary>
        private static float RecipeValue(GameObject prefab, ItemDrop.ItemData.SharedData shared, int tier)
        {
            // Without an object database or recipe list the recipe side is 0, leaving sell price
            // and material value.
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return 0f;
            }

            // Holds the largest per-unit material cost seen across all matching recipes.
            float best = 0f;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_resources == null
                    || recipe.m_item.m_itemData == null)
                {
                    continue;
                }
                // A recipe matches by the same shared item data or, failing that, the same prefab
                // name.
                if (recipe.m_item.m_itemData.m_shared != shared
                    && recipe.m_item.gameObject.name != prefab.name)
                {
                    continue;
                }

                float materials = 0f;
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    // Upgrade-only requirements, empty requirements and zero or negative amounts
                    // are left out.
                    if (req != null && req.m_resItem != null && !req.m_upgraderResource && req.m_amount > 0)
                    {
                        // Ingredients are priced at this item's home tier and go back through
                        // ItemValue, so they are cached and cycle-guarded too.
                        materials += req.m_amount * ItemValue(req.m_resItem.gameObject, tier);
                    }
                }
                // A recipe making 3 units from materials worth 30 gives 10 per unit; an amount of
                // zero or below is treated as 1.
                materials /= Mathf.Max(1, recipe.m_amount);

                // With no matching recipe the result stays 0.
                best = Mathf.Max(best, materials);
            }
            return best;
        }

        /// <summary>
        /// Tier the item belongs to: a pinned material tier if it has one, else
        /// the lowest tier of a chest table that drops it, else the fallback.
        /// </summary>
        private static int HomeTier(string name, int fallback)
        {
            // A pinned material tier from IdolCatalog takes precedence over chest tables.
            int materialTier;
            if (IdolCatalog.MaterialTiers.TryGetValue(name, out materialTier))
            {
                return materialTier;
            }

            // The map is built once on first use and kept until Clear; later changes to tables or
            // tiers are not seen until then.
            if (homeTiers == null)
            {
                homeTiers = new Dictionary<string, int>();
                foreach (BiomeDef def in BiomeCatalog.All)
                {
                    // Ocean tables are skipped, so items found only there have no home tier from
                    // this map.
                    if (def.IsOcean)
                    {
                        continue;
                    }
                    DropTable table = BiomeCatalog.GetChestLootTable(def.Biome);
                    if (table == null || table.m_drops == null)
                    {
                        continue;
                    }
                    foreach (DropTable.DropData drop in table.m_drops)
                    {
                        if (drop.m_item == null)
                        {
                            continue;
                        }
                        string itemName = drop.m_item.name;
                        int existing;
                        // Keeps the lowest tier, so an item dropped in tiers 2 and 4 has home tier
                        // 2.
                        if (!homeTiers.TryGetValue(itemName, out existing) || def.Tier < existing)
                        {
                            homeTiers[itemName] = def.Tier;
                        }
                    }
                }
            }

            int home;
            return homeTiers.TryGetValue(name, out home) ? home : fallback;
        }

        /// <summary>
        /// Reads the material value for a tier from a list in config; an empty list gives 1.
        /// </summary>
        private static float UnitValue(int tier)
        {
            List<string> parts = BiomeCatalog.SplitList(TreasureMapsPlugin.MaterialValuePerTier.Value);
            if (parts.Count == 0)
            {
                return 1f;
            }
            // Tiers beyond the list use its last entry and tiers below 1 use its first; with three
            // entries tier 5 reads the third.
            int at = Mathf.Clamp(tier, 1, parts.Count) - 1;
            float value;
            // An unreadable entry counts as 1, and negative values become 0.
            return float.TryParse(parts[at], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? Mathf.Max(0f, value) : 1f;
        }

        /// <summary>Marshals the chest tables once at startup so the first hover doesn't hitch.</summary>
        internal static IEnumerator WarmUp()
        {
            // Waits one frame before pricing anything.
            yield return null;
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                // Stops the whole warm-up if the object database or scene goes away between
                // frames.
                if (ObjectDB.instance == null || ZNetScene.instance == null)
                {
                    break;
                }
                if (!def.Enabled.Value)
                {
                    continue;
                }
                foreach (HuntKind kind in def.Kinds)
                {
                    try
                    {
                        // The returned price is ignored; the call fills the estimate and item
                        // caches.
                        BiomeCatalog.PriceOf(def, kind);
                    }
                    catch (Exception)
                    {
                        // pricing is best-effort
                    }
                    // One frame per hunt kind spreads the work so no single frame does all of it.
                    yield return null;
                }
                try
                {
                    // Dungeon key offers are computed for each enabled biome after its hunt kinds,
                    // also only to fill caches.
                    DungeonKeys.Offers(def);
                }
                catch (Exception)
                {
                    // key pricing is best-effort
                }
                yield return null;
            }
        }
    }

    // ------------------------------------------------------------------------
    // Optional bounty stars. Killing a bounty pays the biome reward. The player
    // may pay coins for extra stars on a biome's bounty, one star per Raise
    // call up to the configured cap; each star raises the reward. The purchased
    // star total is saved on the player.
    // ------------------------------------------------------------------------
    internal static class BountyStars
    {
        /// <summary>
        /// Prefix of the player's custom data key; the biome key is appended, so each biome keeps
        /// its own count.
        /// </summary>
        private const string PaidKey = "TreasureMaps.BountyStars.";

        /// <summary>
        /// Holds star counts between 0 and the configured maximum of extra stars.
        /// </summary>
        internal static int Clamp(int stars)
        {
            return Mathf.Clamp(stars, 0, TreasureMapsPlugin.BountyMaxExtraStars.Value);
        }

        /// <summary>
        /// A missing biome or reward setting yields 0, and negative rewards become 0, so both star
        /// price and reward are 0.
        /// </summary>
        private static int BaseReward(BiomeDef def)
        {
            if (def == null || def.BountyReward == null)
            {
                return 0;
            }
            return Mathf.Max(0, def.BountyReward.Value);
        }

        internal static int StarPrice(BiomeDef def)
        {
            // BountyStarPrice is a percent of the base reward: reward 200 at 25 costs 50 coins per
            // star.
            return Mathf.RoundToInt(BaseReward(def) * TreasureMapsPlugin.BountyStarPrice.Value / 100f);
        }

        internal static int Reward(BiomeDef def, int stars)
        {
            // Each star adds BountyStarReward percent of the base: reward 200 with 2 stars at 50
            // pays 200 × (1 + 0.5 × 2) = 400. Negative star counts count as zero.
            return Mathf.RoundToInt(BaseReward(def)
                * (1f + TreasureMapsPlugin.BountyStarReward.Value / 100f * Mathf.Max(0, stars)));
        }

        internal static int Paid(BiomeDef def)
        {
            Player player = Player.m_localPlayer;
            string raw;
            // Without a local player, a biome or a saved entry the count is 0.
            if (player == null || def == null || !player.m_customData.TryGetValue(PaidKey + def.Key, out raw))
            {
                return 0;
            }
            int amount;
            // A saved value that doesn't parse counts as 0, and one above the current cap is cut
            // down to it.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) ? Clamp(amount) : 0;
        }

        internal static bool CanRaise(BiomeDef def)
        {
            // Because Paid is clamped, lowering the cap in config below the saved count stops
            // further raises.
            return Paid(def) < TreasureMapsPlugin.BountyMaxExtraStars.Value;
        }

        /// <summary>Buys one more star. Returns a status message, or null when nothing was done.</summary>
        internal static string Raise(BiomeDef def)
        {
            // Nothing happens without a local player or biome; callers get null and show no
            // message.
            Player player = Player.m_localPlayer;
            if (player == null || def == null)
            {
                return null;
            }
            if (!CanRaise(def))
            {
                return null;
            }

            int price = StarPrice(def);
            // With the no-cost cheat active the star is granted without checking or taking coins.
            if (!player.NoCostCheat())
            {
                // Counts coins across the whole inventory by the name TreasureHuntManager gives.
                int coins = player.GetInventory().CountItems(TreasureHuntManager.CoinName(), -1, true);
                if (coins < price)
                {
                    // Returns the localized shortfall message and leaves coins and stars
                    // unchanged.
                    return Localization.instance.Localize("$tm_msg_poor");
                }
                // A zero price, from a zero base reward, takes no coins.
                if (price > 0)
                {
                    player.GetInventory().RemoveItem(TreasureHuntManager.CoinName(), price, -1, true);
                }
            }

            // Reads the saved count again and adds one, so each call buys exactly one star.
            int total = Paid(def) + 1;
            // Saved as invariant-culture text so Paid can parse it on any locale.
            player.m_customData[PaidKey + def.Key] = total.ToString(CultureInfo.InvariantCulture);
            return Localization.instance.Localize("$tm_msg_harder", def.DisplayName, total.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Removes a biome's saved star count from the given player; a null player or empty key
        /// does nothing.
        /// </summary>
        internal static void ClearPaid(Player player, string biomeKey)
        {
            if (player != null && !string.IsNullOrEmpty(biomeKey))
            {
                player.m_customData.Remove(PaidKey + biomeKey);
            }
        }
    }

    // ------------------------------------------------------------------------
    // HuntKind: the kind of find a map leads to.
    // ------------------------------------------------------------------------
    internal static class HuntKinds
    {
        /// <summary>
        /// The kinds that TryParse accepts; a kind missing here could not be read back from text.
        /// </summary>
        internal static readonly HuntKind[] All = new[]
        {
            HuntKind.Chest, HuntKind.Guardian, HuntKind.Fishing, HuntKind.Shipwreck, HuntKind.Bounty
        };

        /// <summary>
        /// Localization token for a kind's name; Chest and any unlisted kind use the chest token.
        /// </summary>
        internal static string TypeToken(HuntKind kind)
        {
            switch (kind)
            {
                case HuntKind.Guardian: return "$tm_type_guardian";
                case HuntKind.Fishing: return "$tm_type_fishing";
                case HuntKind.Shipwreck: return "$tm_type_shipwreck";
                case HuntKind.Bounty: return "$tm_type_bounty";
                default: return "$tm_type_chest";
            }
        }

        /// <summary>
        /// Localization token for a kind's map pin; Chest and any unlisted kind use the plain pin
        /// token.
        /// </summary>
        internal static string PinToken(HuntKind kind)
        {
            switch (kind)
            {
                case HuntKind.Guardian: return "$tm_pin_guardian";
                case HuntKind.Fishing: return "$tm_pin_fishing";
                case HuntKind.Shipwreck: return "$tm_pin_shipwreck";
                case HuntKind.Bounty: return "$tm_pin_bounty";
                default: return "$tm_pin";
            }
        }

        /// <summary>
        /// Matches enum names case-insensitively, so "guardian" reads as Guardian.
        /// </summary>
        internal static bool TryParse(string text, out HuntKind kind)
        {
            foreach (HuntKind candidate in All)
            {
                if (candidate.ToString().Equals(text, StringComparison.OrdinalIgnoreCase))
                {
                    kind = candidate;
                    return true;
                }
            }
            // On failure kind is still set to Chest, so a caller ignoring the result gets a chest.
            kind = HuntKind.Chest;
            return false;
        }
    }

    // ------------------------------------------------------------------------
    // Hunt: one shared treasure hunt, tied to a ZDOID.
    //
    // Owner is the player who bought the map; Participants are the other
    // players who take part in the hunt.
    // ------------------------------------------------------------------------
    internal sealed class Hunt
    {
        /// <summary>
        /// Written to text as is; only OwnerName is cleaned of separators.
        /// </summary>
        public string Id;
        public Heightmap.Biome Biome;
        public HuntKind Kind;
        public bool Dungeon;
        public int ExtraStars;
        /// <summary>
        /// Only x and z are stored; after Deserialize both positions have y = 0.
        /// </summary>
        public Vector3 Target;
        public Vector3 PinPos;
        public HuntState State;
        /// <summary>
        /// Together with ZdoId this rebuilds the ZDOID through the Zdo property.
        /// </summary>
        public long ZdoUser;
        public uint ZdoId;

        /// <summary>
        /// Player id of the buyer; OwnerName is stored with separators stripped.
        /// </summary>
        public long Owner;
        public string OwnerName = "";
        public List<long> Participants = new List<long>();

        /// <summary>
        /// Shortcuts over Kind, so a hunt is exactly one of these or a chest.
        /// </summary>
        public bool Guardian { get { return Kind == HuntKind.Guardian; } }
        public bool Fishing { get { return Kind == HuntKind.Fishing; } }
        public bool Shipwreck { get { return Kind == HuntKind.Shipwreck; } }
        public bool Bounty { get { return Kind == HuntKind.Bounty; } }
        /// <summary>
        /// A new ZDOID is built from the two stored parts on every read.
        /// </summary>
        public ZDOID Zdo { get { return new ZDOID(ZdoUser, ZdoId); } }

        // Spawn coordination and abandonment. Local to this peer and never
        // written by Serialize.
        public long SpawnClaimant;
        /// <summary>
        /// Time paired with SpawnClaimant for spawn coordination; like the other fields here it is
        /// lost when the hunt is read back from text.
        /// </summary>
        public float SpawnClaimTime;
        public bool SeenThisSession;
        public float UnseenNearTime;
        public float NextClaimTime;
        public int SpawnFailures;

        /// <summary>
        /// Writes at most two decimals with a dot on every locale, so 12.345 becomes "12.35" and a
        /// round 12 becomes "12".
        /// </summary>
        private static string F(float value){ return value.ToString("0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads with the invariant culture; a malformed number throws, which Deserialize catches
        /// and turns into null.
        /// </summary>
        private static float P(string value){ return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Drops the pipe, semicolon, comma and line-break characters so the name can't split or
        /// shift the fields it is stored among.
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (character != '|' && character != ';' && character != ',' && character != '\n' && character != '\r')
                {
                    builder.Append(character);
                }
            }
            return builder.ToString();
        }

        public string Serialize()
        {
            // Participant ids are written comma-joined into one field.
            List<string> ids = new List<string>();
            foreach (long id in Participants)
            {
                ids.Add(id.ToString(CultureInfo.InvariantCulture));
            }

            // The field order here must match the Field indices Deserialize reads from.
            return string.Join("|", new[]
            {
                Id, ((int)Biome).ToString(CultureInfo.InvariantCulture), ((int)Kind).ToString(CultureInfo.InvariantCulture),
                F(Target.x), F(Target.z), F(PinPos.x), F(PinPos.z),
                ((int)State).ToString(CultureInfo.InvariantCulture),
                ZdoUser.ToString(CultureInfo.InvariantCulture), ZdoId.ToString(CultureInfo.InvariantCulture),
                Owner.ToString(CultureInfo.InvariantCulture), Clean(OwnerName),
                string.Join(",", ids.ToArray()), Dungeon ? "1" : "0",
                ExtraStars.ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Index of each pipe-separated field written by Serialize.
        /// </summary>
        private static class Field
        {
            internal const int Id = 0;
            internal const int Biome = 1;
            internal const int Kind = 2;
            internal const int TargetX = 3;
            internal const int TargetZ = 4;
            internal const int PinX = 5;
            internal const int PinZ = 6;
            internal const int State = 7;
            internal const int ZdoUser = 8;
            internal const int ZdoId = 9;
            internal const int Owner = 10;
            internal const int OwnerName = 11;
            internal const int Participants = 12;
            internal const int Dungeon = 13;
            internal const int ExtraStars = 14;
            internal const int RequiredCount = 13;   // Dungeon (13) and ExtraStars (14) are optional
        }

        /// <summary>
        /// Reads one Serialize string; any parse failure, too few fields or a null input returns
        /// null instead of throwing.
        /// </summary>
        public static Hunt Deserialize(string raw)
        {
            try
            {
                string[] parts = raw.Split('|');
                // Fewer than 13 fields means Id to Participants are not all present.
                if (parts.Length < Field.RequiredCount)
                {
                    return null;
                }

                Hunt hunt = new Hunt();
                hunt.Id = parts[Field.Id];
                hunt.Biome = (Heightmap.Biome)int.Parse(parts[Field.Biome], CultureInfo.InvariantCulture);
                hunt.Kind = (HuntKind)int.Parse(parts[Field.Kind], CultureInfo.InvariantCulture);
                hunt.Target = new Vector3(P(parts[Field.TargetX]), 0f, P(parts[Field.TargetZ]));
                hunt.PinPos = new Vector3(P(parts[Field.PinX]), 0f, P(parts[Field.PinZ]));
                hunt.State = (HuntState)int.Parse(parts[Field.State], CultureInfo.InvariantCulture);
                hunt.ZdoUser = long.Parse(parts[Field.ZdoUser], CultureInfo.InvariantCulture);
                hunt.ZdoId = uint.Parse(parts[Field.ZdoId], CultureInfo.InvariantCulture);
                hunt.Owner = long.Parse(parts[Field.Owner], CultureInfo.InvariantCulture);
                hunt.OwnerName = parts[Field.OwnerName];
                // Text without the Dungeon field reads as not a dungeon.
                hunt.Dungeon = parts.Length > Field.Dungeon && parts[Field.Dungeon] == "1";
                if (parts.Length > Field.ExtraStars)
                {
                    // A missing or unreadable stars field leaves ExtraStars at 0.
                    int.TryParse(parts[Field.ExtraStars], NumberStyles.Integer, CultureInfo.InvariantCulture, out hunt.ExtraStars);
                }

                // An empty participants field splits into one empty string that fails to parse,
                // giving an empty list.
                foreach (string part in parts[Field.Participants].Split(','))
                {
                    long id;
                    if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    {
                        hunt.Participants.Add(id);
                    }
                }
                return hunt;
            }
            catch
            {
                return null;
            }
        }
    }

    // ------------------------------------------------------------------------
    // SharedState: the whole world list plus the rotation period.
    // ------------------------------------------------------------------------
    internal sealed class SharedState
    {
        /// <summary>
        /// Each period starts at -1 until text is parsed or a value is set.
        /// </summary>
        public int Period = -1;
        /// <summary>
        /// Per-key counts; ToText writes each dictionary as "key:count" pairs joined by commas.
        /// </summary>
        public readonly Dictionary<string, int> Bought = new Dictionary<string, int>();
        public int BountyPeriod = -1;
        public readonly Dictionary<string, int> BountyTaken = new Dictionary<string, int>();
        public int KeyPeriod = -1;
        public readonly Dictionary<string, int> KeysTaken = new Dictionary<string, int>();
        public int MapRolls;
        public int KeyRolls;
        public readonly List<Hunt> Hunts = new List<Hunt>();

        /// <summary>
        /// Linear search returning the first hunt with that id, or null.
        /// </summary>
        public Hunt Find(string id)
        {
            foreach (Hunt hunt in Hunts)
            {
                if (hunt.Id == id)
                {
                    return hunt;
                }
            }
            return null;
        }

        /// <summary>
        /// One "key=value" line per setting, then one "hunt=" line per hunt; Parse reads this back.
        /// </summary>
        public string ToText()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("period=").Append(Period.ToString(CultureInfo.InvariantCulture)).Append('\n');
            AppendCounts(builder, "bought=", Bought);
            builder.Append("bountyperiod=").Append(BountyPeriod.ToString(CultureInfo.InvariantCulture)).Append('\n');
            AppendCounts(builder, "bountytaken=", BountyTaken);
            builder.Append("keyperiod=").Append(KeyPeriod.ToString(CultureInfo.InvariantCulture)).Append('\n');
            AppendCounts(builder, "keystaken=", KeysTaken);
            builder.Append("maprolls=").Append(MapRolls.ToString(CultureInfo.InvariantCulture)).Append('\n');
            builder.Append("keyrolls=").Append(KeyRolls.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (Hunt hunt in Hunts)
            {
                // A hunt line keeps its own pipe-separated form after the first "=", which Parse
                // leaves intact.
                builder.Append("hunt=").Append(hunt.Serialize()).Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes "key:count" pairs separated by commas; an empty dictionary writes just the key
        /// and a line break.
        /// </summary>
        private static void AppendCounts(StringBuilder builder, string key, Dictionary<string, int> counts)
        {
            builder.Append(key);
            bool first = true;
            foreach (KeyValuePair<string, int> entry in counts)
            {
                if (!first) builder.Append(',');
                first = false;
                // A dictionary key containing a comma or colon would split wrongly when parsed
                // back.
                builder.Append(entry.Key).Append(':').Append(entry.Value.ToString(CultureInfo.InvariantCulture));
            }
            builder.Append('\n');
        }

        /// <summary>
        /// Pairs that don't split into exactly two parts or whose count doesn't parse are skipped;
        /// a later pair with the same key overwrites an earlier one.
        /// </summary>
        private static void ParseCounts(string value, Dictionary<string, int> counts)
        {
            foreach (string pair in value.Split(','))
            {
                string[] kv = pair.Split(':');
                int amount;
                if (kv.Length == 2 && int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                {
                    counts[kv[0]] = amount;
                }
            }
        }

        /// <summary>
        /// Null or empty text gives a fresh state with periods at -1 and nothing recorded.
        /// </summary>
        public static SharedState Parse(string text)
        {
            SharedState state = new SharedState();
            if (string.IsNullOrEmpty(text))
            {
                return state;
            }

            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Splits at the first "=" only, so hunt values keep any later text; lines without
                // a key are skipped.
                int split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, split);
                string value = line.Substring(split + 1);
                if (key == "period")
                {
                    // A failed parse sets the period to 0 rather than keeping -1.
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Period);
                }
                else if (key == "bought")
                {
                    ParseCounts(value, state.Bought);
                }
                else if (key == "bountyperiod")
                {
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.BountyPeriod);
                }
                else if (key == "bountytaken")
                {
                    ParseCounts(value, state.BountyTaken);
                }
                else if (key == "keyperiod")
                {
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.KeyPeriod);
                }
                else if (key == "keystaken")
                {
                    ParseCounts(value, state.KeysTaken);
                }
                else if (key == "maprolls")
                {
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.MapRolls);
                }
                else if (key == "keyrolls")
                {
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.KeyRolls);
                }
                else if (key == "hunt")
                {
                    // Unreadable hunt lines are dropped without stopping the rest; unknown keys
                    // are ignored.
                    Hunt hunt = Hunt.Deserialize(value);
                    if (hunt != null) state.Hunts.Add(hunt);
                }
            }
            return state;
        }
    }
}
