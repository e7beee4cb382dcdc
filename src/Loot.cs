/*
 * Builds treasure rewards and places them in a container, an inventory or on the ground. RollBonus
 * turns configuration and the biome's tier into prefab-name and amount pairs: coins, listed
 * valuables, a possible metal, gems and a possible idol. RollChestTable rolls biome drop tables
 * and sometimes swaps in another beaten biome's table. The fill, drop and give methods join the
 * two: table items go in as ItemData, and bonus rewards go through GiveStack, which splits them by
 * stack size and hands what does not fit to DropStack. Guardian loot either goes into a freshly
 * spawned chest or is scattered around the body, and fishing scales rolls and value by the level
 * that BaitLevel reads from configuration.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TreasureMaps;

internal static class Loot
{
    /// <summary>
    /// Configured chances are percentages, so Random.value (0 to 1) is multiplied by this before it
    /// is compared with them.
    /// </summary>
    private const float Percent = 100f;
    private const int FewestCrystals = 2;
    private const int MostCrystalsExclusive = 6; // crystal stacks of 2..5
    /// <summary>
    /// Radius used to scatter drops: the random offset around a drop point, and the spread passed
    /// to CharacterDrop.DropItems.
    /// </summary>
    private const float DropSpread = 0.5f;
    private const float FullTurnDegrees = 360f;
    /// <summary>
    /// Velocity change given to each spilled stack's Rigidbody, so the pieces pop apart instead of
    /// landing in one heap.
    /// </summary>
    private const float SpillPush = 5f;

    /// <summary>
    /// An item given by prefab name and count; the count may be larger than one stack, and
    /// GiveStack and DropStack split it.
    /// </summary>
    internal struct Reward
    {
        public string Prefab;
        public int Amount;
    }

    // Ordinary value, gems from the biome's own tier.
    internal static List<Reward> RollBonus(Heightmap.Biome biome, float idolChancePercent)
    {
        // A multiplier of 1 and a tier bonus of 0 leave every amount and the gem tier unscaled.
        return RollBonus(biome, idolChancePercent, 1f, 0f);
    }

    // The bonus chest or guardian may be worth more than the gold found by digging: amounts are
    // multiplied and gems may come from a tier higher than the biome.
    internal static List<Reward> RollBonus(Heightmap.Biome biome, float idolChancePercent,
        float valueMultiplier, float gemTierBonus)
    {
        List<Reward> rewards = new List<Reward>();
        // Tier 1 cancels the tier multipliers below, since both are scaled by (tier - 1).
        int tier = BiomeCatalog.EffectiveTier(BiomeCatalog.Get(biome));
        // Ordering the two config values keeps the range valid even when they are set the wrong
        // way round.
        int coinsMin = Mathf.Min(TreasureMapsPlugin.CoinsMin.Value, TreasureMapsPlugin.CoinsMax.Value);
        int coinsMax = Mathf.Max(TreasureMapsPlugin.CoinsMin.Value, TreasureMapsPlugin.CoinsMax.Value);
        // Example: CoinsMin 10, CoinsMax 20, tier 3 and CoinsTierMultiplier 0.5 give coinTier 2; a
        // roll of 15 gives 30 coins, or 45 with valueMultiplier 1.5. The integer Random.Range
        // excludes its upper bound, hence coinsMax + 1.
        float coinTier = 1f + TreasureMapsPlugin.CoinsTierMultiplier.Value * (tier - 1);
        int coins = Mathf.RoundToInt(Random.Range(coinsMin, coinsMax + 1) * coinTier * valueMultiplier);
        // Zero or negative configuration, or rounding, can leave no coins; only a positive amount
        // becomes a reward.
        if (coins > 0)
        {
            rewards.Add(new Reward { Prefab = "Coins", Amount = coins });
        }

        float valuableTier = 1f + TreasureMapsPlugin.ValuablesTierMultiplier.Value * (tier - 1);
        // Each entry is "prefab:amount" or "prefab:min:max". An entry with fewer than two parts or
        // an unparsable number is skipped, and parts after the third are ignored.
        foreach (string entry in BiomeCatalog.SplitList(TreasureMapsPlugin.Valuables.Value))
        {
            string[] split = entry.Split(':');
            if (split.Length < 2)
            {
                continue;
            }
            int min = 1;
            int max;
            if (split.Length == 2)
            {
                // A single number is a fixed amount before scaling, so min is set equal to max.
                if (!int.TryParse(split[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out max)) continue;
                min = max;
            }
            else if (!int.TryParse(split[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out min) ||
                     !int.TryParse(split[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out max))
            {
                continue;
            }
            // The bounds are reordered and the upper one is inclusive; example "prefab:4:2" at
            // tier 1 with no multiplier yields 2, 3 or 4.
            int amount = Mathf.RoundToInt(Random.Range(Mathf.Min(min, max), Mathf.Max(min, max) + 1) * valuableTier * valueMultiplier);
            if (amount > 0)
            {
                rewards.Add(new Reward { Prefab = split[0].Trim(), Amount = amount });
            }
        }

        // Metals come from the biome given by LootBiome, which may differ from the biome whose
        // tier set the amounts above.
        BiomeDef lootBiome = BiomeCatalog.Get(BiomeCatalog.LootBiome(biome));
        List<string> metals = BiomeCatalog.SplitList(lootBiome != null && lootBiome.Metals != null ? lootBiome.Metals.Value : "");
        // A biome with no metal list never rolls a metal.
        if (metals.Count > 0 && Random.value * Percent < TreasureMapsPlugin.MetalChance.Value)
        {
            string metal = metals[Random.Range(0, metals.Count)];
            int metalMin = Mathf.Min(TreasureMapsPlugin.MetalMin.Value, TreasureMapsPlugin.MetalMax.Value);
            int metalMax = Mathf.Max(TreasureMapsPlugin.MetalMin.Value, TreasureMapsPlugin.MetalMax.Value);
            // The metal amount is at least 1 whatever the multiplier, and unlike coins and
            // valuables it is not scaled by tier.
            int metalAmount = Mathf.Max(1, Mathf.RoundToInt(Random.Range(metalMin, metalMax + 1) * valueMultiplier));
            // The metal is chosen and its amount rolled before this check; a name that ObjectDB
            // does not know gives no reward.
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(metal) != null)
            {
                rewards.Add(new Reward { Prefab = metal, Amount = metalAmount });
            }
        }

        if (TreasureMapsPlugin.GemsEnabled.Value && GemCatalog.Available &&
            Random.value * Percent < TreasureMapsPlugin.GemChance.Value)
        {
            // Gems roll at least once when the gem chance succeeds, even if GemRolls is zero or
            // negative.
            int rolls = Mathf.Max(1, TreasureMapsPlugin.GemRolls.Value);
            for (int i = 0; i < rolls; i++)
            {
                // The fractional tier bonus is added to the integer tier before picking; a null
                // pick uses up that roll and gives nothing.
                GameObject gem = GemCatalog.Pick(tier + gemTierBonus, out int quality);
                if (gem == null)
                {
                    continue;
                }
                // A quality value of 0 from the pick gives 2 to 5 pieces; any other value gives a
                // single piece.
                int amount = quality == 0 ? Random.Range(FewestCrystals, MostCrystalsExclusive) : 1;
                rewards.Add(new Reward { Prefab = gem.name, Amount = amount });
            }
        }

        // An idol chance of zero or less never succeeds.
        if (Random.value * Percent < idolChancePercent)
        {
            GameObject idol = IdolCatalog.Pick(biome);
            if (idol != null)
            {
                rewards.Add(new Reward { Prefab = idol.name, Amount = 1 });
            }
        }

        // The list can be empty, and callers iterate it without checking.
        return rewards;
    }

    // One or more rolls of the biome's chest loot table, now and then from another beaten biome.
    private static List<ItemDrop.ItemData> RollChestTable(Heightmap.Biome biome, int rolls)
    {
        // A biome with no chest loot table gives an empty list, as does a roll count of zero or
        // less.
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        DropTable table = BiomeCatalog.GetChestLootTable(biome);
        if (table == null)
        {
            return items;
        }

        BiomeDef def = BiomeCatalog.Get(biome);
        // An ocean biome, or a biome with no definition, never mixes in other tables.
        List<Heightmap.Biome> mixIn = def != null && !def.IsOcean ? BiomeCatalog.BeatenBiomesBesides(biome) : new List<Heightmap.Biome>();
        // OtherBiomeChance is a percentage; 25 becomes 0.25, and values outside 0 to 100 are
        // clamped.
        float mixChance = Mathf.Clamp01(TreasureMapsPlugin.OtherBiomeChance.Value / Percent);

        for (int r = 0; r < rolls; r++)
        {
            DropTable rollFrom = table;
            // Each roll decides on its own; if the chosen biome has no table, that roll falls back
            // to the biome's own table.
            if (mixIn.Count > 0 && Random.value < mixChance)
            {
                DropTable other = BiomeCatalog.GetChestLootTable(mixIn[Random.Range(0, mixIn.Count)]);
                if (other != null)
                {
                    rollFrom = other;
                }
            }
            // A single roll can yield several items.
            items.AddRange(rollFrom.GetDropListItems());
        }
        return items;
    }

    internal static void FillChest(Container container, Heightmap.Biome biome)
    {
        // A container without an inventory receives nothing.
        Inventory inventory = container.GetInventory();
        if (inventory == null)
        {
            return;
        }

        // Table items go straight in with AddItem, while bonus rewards go through GiveStack, so an
        // overflowing bonus stack lands at the chest's position.
        foreach (ItemDrop.ItemData item in RollChestTable(biome, TreasureMapsPlugin.ChestExtraLootRolls.Value))
        {
            inventory.AddItem(item);
        }
        foreach (Reward reward in RollBonus(biome, TreasureMapsPlugin.ChestIdolChance.Value))
        {
            // GiveStack skips a prefab that ObjectDB does not know.
            GiveStack(inventory, reward.Prefab, reward.Amount, container.transform.position);
        }
    }

    // Same treasure, scaled for the ship's hold.
    internal static void FillHold(Container container, Heightmap.Biome biome, int rolls)
    {
        Inventory inventory = container.GetInventory();
        if (inventory == null)
        {
            return;
        }
        // The roll count comes from the caller instead of ChestExtraLootRolls; the bonus uses the
        // chest idol chance and unscaled values.
        foreach (ItemDrop.ItemData item in RollChestTable(biome, rolls))
        {
            inventory.AddItem(item);
        }
        foreach (Reward reward in RollBonus(biome, TreasureMapsPlugin.ChestIdolChance.Value))
        {
            // GiveStack skips a prefab that ObjectDB does not know.
            GiveStack(inventory, reward.Prefab, reward.Amount, container.transform.position);
        }
    }

    // A guardian's extra loot, in a chest of its own or scattered over the ground. A boss always
    // scatters it and adds extra rolls of its biome's chest loot table.
    internal static void DropGuardianLoot(CharacterDrop characterDrop, Character character,
        Heightmap.Biome biome, bool boss)
    {
        // Only a non-boss tries a chest. If SpawnGuardianChest returns false (no chest prefab or
        // missing components), the loot is scattered instead.
        if (!boss && TreasureMapsPlugin.GuardianDropsChest.Value && SpawnGuardianChest(characterDrop, character, biome))
        {
            return;
        }

        Vector3 center = character.GetCenterPoint();
        // Example: GuardianChestLootRolls 2 and BossExtraLootRolls 3 give a boss 5 table rolls and
        // a plain guardian 2.
        int chestRolls = TreasureMapsPlugin.GuardianChestLootRolls.Value +
                         (boss ? TreasureMapsPlugin.BossExtraLootRolls.Value : 0);
        float idolChance = boss ? TreasureMapsPlugin.BossIdolChance.Value : TreasureMapsPlugin.GuardianIdolChance.Value;

        // Each extra roll regenerates the creature's own drop list and scatters it around its
        // center.
        for (int i = 0; i < TreasureMapsPlugin.GuardianExtraDropRolls.Value; i++)
        {
            CharacterDrop.DropItems(characterDrop.GenerateDropList(), center, DropSpread);
        }
        foreach (ItemDrop.ItemData item in RollChestTable(biome, chestRolls))
        {
            // An item with no drop prefab cannot be spawned in the world and is skipped.
            if (item.m_dropPrefab == null)
            {
                continue;
            }
            ItemDrop.DropItem(item, 0, center + Random.insideUnitSphere * DropSpread,
                Quaternion.Euler(0f, Random.Range(0f, FullTurnDegrees), 0f));
        }
        foreach (Reward reward in RollBonus(biome, idolChance))
        {
            // DropStack splits each reward into stacks no larger than the item's stack size.
            DropStack(reward.Prefab, reward.Amount, center);
        }
    }

    // A chest placed where the guardian stood, filled with its full haul.
    private static bool SpawnGuardianChest(CharacterDrop characterDrop, Character character, Heightmap.Biome biome)
    {
        // With no chest prefab for the biome, false is returned and the caller scatters the loot.
        GameObject prefab = BiomeCatalog.GetChestPrefab(biome);
        if (prefab == null)
        {
            return false;
        }
        Vector3 spot = character.transform.position;
        // When ZoneSystem reports solid ground at the spot, the chest sits on it; either way it is
        // raised to at least the water level.
        if (ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000))
        {
            spot.y = ground;
        }
        spot.y = Mathf.Max(spot.y, ZoneSystem.instance.m_waterLevel);

        // The flag is on only while Instantiate runs, so the Container Awake prefix in
        // TreasureChestAwakePatch enlarges this chest and sets it to go away when empty; finally
        // clears it even if Instantiate throws.
        TreasureSpawner.SpawningChest = true;
        GameObject chest;
        try
        {
            chest = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, FullTurnDegrees), 0f));
        }
        finally
        {
            TreasureSpawner.SpawningChest = false;
        }

        // The net view may be on the root or on a child object.
        ZNetView nview = chest.GetComponent<ZNetView>();
        if (nview == null)
        {
            nview = chest.GetComponentInChildren<ZNetView>();
        }
        Container container = chest.GetComponentInChildren<Container>();
        Inventory inventory = container != null ? container.GetInventory() : null;
        // A chest that cannot be tagged or filled is destroyed, and false makes the caller scatter
        // the loot instead.
        if (nview == null || nview.GetZDO() == null || inventory == null)
        {
            Object.Destroy(chest);
            return false;
        }

        nview.GetZDO().Set(TreasureSpawner.GuardianChestKey, true);
        // The chest goes away once it is emptied.
        container.m_autoDestroyEmpty = true;
        // The spill point is the guardian's center, so whatever does not fit lands where it died.
        FillGuardianTreasure(inventory, characterDrop, biome, character.GetCenterPoint());
        return true;
    }

    // A guardian's full haul: its own drops, the biome chest's loot table and gold, gems or an idol.
    internal static void FillGuardianTreasure(Inventory inventory, CharacterDrop characterDrop,
        Heightmap.Biome biome, Vector3 spill)
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        // With no CharacterDrop the creature's own drops are skipped, but the table rolls and the
        // bonus are still added.
        for (int i = 0; characterDrop != null && i < TreasureMapsPlugin.GuardianExtraDropRolls.Value; i++)
        {
            foreach (KeyValuePair<GameObject, int> drop in characterDrop.GenerateDropList())
            {
                // A drop entry with no prefab or no ItemDrop component is skipped.
                ItemDrop itemDrop = drop.Key != null ? drop.Key.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                {
                    continue;
                }
                // The prefab's item data is cloned and given the prefab, the rolled count and the
                // current world level, so it can be added like a normal drop.
                ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
                item.m_dropPrefab = drop.Key;
                item.m_stack = drop.Value;
                item.m_worldLevel = (byte)Game.m_worldLevel;
                items.Add(item);
            }
        }
        // A guardian's chest gets the rolls of a plain treasure chest plus the guardian's own
        // chest rolls.
        int chestRolls = TreasureMapsPlugin.ChestExtraLootRolls.Value + TreasureMapsPlugin.GuardianChestLootRolls.Value;
        items.AddRange(RollChestTable(biome, chestRolls));

        foreach (ItemDrop.ItemData item in items)
        {
            // Items with no drop prefab are neither added nor spilled; an item that AddItem
            // refuses is dropped near the spill point.
            if (item.m_dropPrefab == null || inventory.AddItem(item))
            {
                continue;
            }
            ItemDrop.DropItem(item, 0, spill + Random.insideUnitSphere * DropSpread, Quaternion.identity);
        }

        // GuardianChestValueBonus is a percentage on top of full value; 50 gives a multiplier of
        // 1.5.
        float bonus = 1f + TreasureMapsPlugin.GuardianChestValueBonus.Value / Percent;
        foreach (Reward reward in RollBonus(biome, TreasureMapsPlugin.GuardianIdolChance.Value, bonus, 0f))
        {
            if (ObjectDB.instance.GetItemPrefab(reward.Prefab) != null)
            {
                GiveStack(inventory, reward.Prefab, reward.Amount, spill);
            }
        }
    }

    // Fishing treasure: the configured level of a bait, 0 when it is not listed.
    internal static int BaitLevel(string baitPrefab)
    {
        if (string.IsNullOrEmpty(baitPrefab))
        {
            return 0;
        }
        // Entries are "prefab:level", matched ignoring case; the first match wins, malformed
        // entries are skipped and a negative level becomes 0.
        foreach (string entry in BiomeCatalog.SplitList(TreasureMapsPlugin.BaitLevels.Value))
        {
            string[] split = entry.Split(':');
            if (split.Length == 2 && split[0].Trim().Equals(baitPrefab, System.StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(split[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level))
            {
                return Mathf.Max(0, level);
            }
        }
        return 0;
    }

    internal static void GiveFishingLoot(Player player, Heightmap.Biome biome, int baitLevel)
    {
        Inventory inventory = player.GetInventory();
        // Items that do not fit land one unit above the player's position.
        Vector3 spill = player.transform.position + Vector3.up;
        // The whole part of the extra rolls is always added and the fraction is the chance of one
        // more; example level 3 at 0.5 per level gives 1.5, so 1 roll plus a 50% chance of a
        // second.
        float extra = baitLevel * TreasureMapsPlugin.BaitExtraRollsPerLevel.Value;
        int rolls = TreasureMapsPlugin.FishingLootRolls.Value + Mathf.FloorToInt(extra);
        if (Random.value < extra - Mathf.Floor(extra))
        {
            rolls++;
        }
        // BaitValueBonusPerLevel is a percentage per level; level 2 at 10 gives a multiplier of
        // 1.2.
        float valueMultiplier = 1f + baitLevel * TreasureMapsPlugin.BaitValueBonusPerLevel.Value / Percent;
        // The idol bonus is added in percentage points, not as a multiplier.
        float idolChance = TreasureMapsPlugin.FishingIdolChance.Value + baitLevel * TreasureMapsPlugin.BaitIdolBonusPerLevel.Value;
        float gemTierBonus = baitLevel * TreasureMapsPlugin.BaitGemTierPerLevel.Value;

        foreach (ItemDrop.ItemData item in RollChestTable(biome, rolls))
        {
            if (item.m_dropPrefab == null)
            {
                continue;
            }
            // Each table item is added if it fits and otherwise dropped whole at the spill point.
            if (inventory.CanAddItem(item))
            {
                inventory.AddItem(item);
            }
            else
            {
                ItemDrop.DropItem(item, 0, spill, Quaternion.identity);
            }
        }

        foreach (Reward reward in RollBonus(biome, idolChance, valueMultiplier, gemTierBonus))
        {
            GiveStack(inventory, reward.Prefab, reward.Amount, spill);
        }
    }

    private static void DropStack(string prefabName, int amount, Vector3 center)
    {
        // An unknown prefab, or one with no ItemDrop, spawns nothing.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        // The stack size is at least 1 so the loop always progresses; example 250 coins with a
        // stack size of 100 spawn 100, 100 and 50.
        int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            int chunk = Mathf.Min(amount, maxStack);
            amount -= chunk;
            GameObject dropped = Object.Instantiate(prefab,
                center + Random.insideUnitSphere * DropSpread,
                Quaternion.Euler(0f, Random.Range(0f, FullTurnDegrees), 0f));
            ItemDrop droppedItem = dropped.GetComponent<ItemDrop>();
            if (droppedItem != null)
            {
                // Each spawned piece gets the current world level and its share of the amount.
                droppedItem.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                droppedItem.SetStack(chunk);
            }
            Rigidbody body = dropped.GetComponent<Rigidbody>();
            if (body != null)
            {
                Vector3 pop = Random.insideUnitSphere;
                // The vertical part is flipped upward so the push never drives a stack into the
                // ground.
                if (pop.y < 0f)
                {
                    pop.y = -pop.y;
                }
                // VelocityChange applies the push regardless of the body's mass.
                body.AddForce(pop * SpillPush, ForceMode.VelocityChange);
            }
        }
    }

    internal static void GiveStack(Inventory inventory, string prefabName, int amount, Vector3 position)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        // Each chunk is placed separately, so one reward may be split: example 150 with a stack
        // size of 100 and room for one stack puts 100 in the inventory and drops 50 at the
        // position.
        int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            int chunk = Mathf.Min(amount, maxStack);
            amount -= chunk;
            if (inventory.CanAddItem(prefab, chunk))
            {
                inventory.AddItem(prefab, chunk);
            }
            else
            {
                DropStack(prefabName, chunk, position);
            }
        }
    }
}
