using System;
using System.Collections.Generic;
using UnityEngine;

namespace TreasureMaps
{
    internal static class Loot
    {
        internal struct Reward
        {
            public string Prefab;
            public int Amount;
        }

        /// <summary>Adds coins, valuables and rare finds. Shared by chests and guardians.</summary>
        internal static List<Reward> RollBonus(Heightmap.Biome biome, float idolChancePercent)
        {
            return RollBonus(biome, idolChancePercent, 1f, 0f);
        }

        internal static List<Reward> RollBonus(Heightmap.Biome biome, float idolChancePercent, float valueMultiplier, float gemTierBonus)
        {
            List<Reward> rewards = new List<Reward>();
            BiomeDef biomeDef = BiomeCatalog.Get(biome);
            // Each tier above 1 on the map adds a configurable share of the base to coins and valuables.
            int tier = BiomeCatalog.EffectiveTier(biomeDef);
            // Min and max are ordered first, so swapped config values still give a valid range.
            int coinsLow = Mathf.Min(TreasureMapsPlugin.CoinsMin.Value, TreasureMapsPlugin.CoinsMax.Value);
            int coinsHigh = Mathf.Max(TreasureMapsPlugin.CoinsMin.Value, TreasureMapsPlugin.CoinsMax.Value);
            // Tier 3 with a multiplier of 0.5 gives 1 + 0.5 × 2 = 2, doubling the rolled coins.
            float coinsMultiplier = 1f + TreasureMapsPlugin.CoinsTierMultiplier.Value * (tier - 1);
            // The upper bound gets +1 because the integer Random.Range excludes its maximum.
            int coins = Mathf.RoundToInt(UnityEngine.Random.Range(coinsLow, coinsHigh + 1) * coinsMultiplier * valueMultiplier);
            if (coins > 0)
            {
                rewards.Add(new Reward { Prefab = "Coins", Amount = coins });
            }

            float valuablesMultiplier = 1f + TreasureMapsPlugin.ValuablesTierMultiplier.Value * (tier - 1);
            List<string> entries = BiomeCatalog.SplitList(TreasureMapsPlugin.Valuables.Value);
            foreach (string entry in entries)
            {
                // Entries are "Prefab:Amount" or "Prefab:Low:High"; malformed numbers skip only
                // that entry.
                string[] parts = entry.Split(':');
                if (parts.Length < 2)
                {
                    continue;
                }
                int low = 1;
                int high;
                if (parts.Length == 2)
                {
                    if (!int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out high))
                    {
                        continue;
                    }
                    // A single amount is used as both bounds, so it is fixed before multipliers.
                    low = high;
                }
                else
                {
                    if (!int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out low) ||
                        !int.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out high))
                    {
                        continue;
                    }
                }
                int amount = Mathf.RoundToInt(UnityEngine.Random.Range(Mathf.Min(low, high), Mathf.Max(low, high) + 1) * valuablesMultiplier * valueMultiplier);
                if (amount > 0)
                {
                    rewards.Add(new Reward { Prefab = parts[0].Trim(), Amount = amount });
                }
            }

            if (TreasureMapsPlugin.GemsEnabled.Value && GemCatalog.Available && UnityEngine.Random.value * 100f < TreasureMapsPlugin.GemChance.Value)
            {
                // Each roll draws its own quality; shattered crystals come in small handfuls.
                int rolls = Mathf.Max(1, TreasureMapsPlugin.GemRolls.Value);
                for (int i = 0; i < rolls; i++)
                {
                    GameObject gem = GemCatalog.Pick(tier + gemTierBonus, out int quality);
                    if (gem != null)
                    {
                        // The integer range gives 2 to 5 shattered crystals; every other quality
                        // comes singly.
                        int amount = quality == 0 ? UnityEngine.Random.Range(2, 6) : 1;
                        rewards.Add(new Reward { Prefab = gem.name, Amount = amount });
                    }
                }
            }

            if (UnityEngine.Random.value * 100f < idolChancePercent)
            {
                GameObject idol = IdolCatalog.Pick(biome);
                if (idol != null)
                {
                    rewards.Add(new Reward { Prefab = idol.name, Amount = 1 });
                }
            }
            return rewards;
        }

        /// <summary>Rolls the biome chest loot table. Extra rolls just run the table again
        /// and stack up.</summary>
        private static List<ItemDrop.ItemData> RollChestTable(Heightmap.Biome biome, int rolls)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            DropTable table = BiomeCatalog.GetChestLootTable(biome);
            if (table == null)
            {
                return items;
            }
            for (int i = 0; i < rolls; i++)
            {
                // Each roll runs the table again, so items stack up; zero or negative rolls add
                // nothing.
                items.AddRange(new List<ItemDrop.ItemData>(table.GetDropListItems()));
            }
            return items;
        }

        /// <summary>Chest fill: loot table (extra rolls configurable) plus map bonus.</summary>
        internal static void FillChest(Container container, Heightmap.Biome biome)
        {
            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in RollChestTable(biome, TreasureMapsPlugin.ChestExtraLootRolls.Value))
            {
                inventory.AddItem(item);
            }
            foreach (Reward reward in RollBonus(biome, TreasureMapsPlugin.ChestIdolChance.Value))
            {
                // Reward names come from config or catalogs, so unknown prefabs are skipped
                // instead of passed to AddItem.
                if (ObjectDB.instance.GetItemPrefab(reward.Prefab) == null)
                {
                    continue;
                }
                inventory.AddItem(reward.Prefab, reward.Amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
            }
        }

        /// <summary>Container fill with a given number of loot table rolls plus coins,
        /// gems and idols the same way chests get them.</summary>
        internal static void FillHold(Container container, Heightmap.Biome biome, int rolls)
        {
            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in RollChestTable(biome, rolls))
            {
                inventory.AddItem(item);
            }
            foreach (Reward reward in RollBonus(biome, TreasureMapsPlugin.ChestIdolChance.Value))
            {
                if (ObjectDB.instance.GetItemPrefab(reward.Prefab) == null)
                {
                    continue;
                }
                inventory.AddItem(reward.Prefab, reward.Amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
            }
        }

        /// <summary>Guardian death: extra species drops, the biome loot table scattered
        /// around the body, plus valuables, idols and Jewelcrafting gems.</summary>
        internal static void DropGuardianLoot(CharacterDrop characterDrop, Character character, Heightmap.Biome biome, bool boss)
        {
            Vector3 center = character.GetCenterPoint();
            int extraChestRolls = TreasureMapsPlugin.GuardianChestLootRolls.Value + (boss ? TreasureMapsPlugin.BossExtraLootRolls.Value : 0);
            float idolChance = boss ? TreasureMapsPlugin.BossIdolChance.Value : TreasureMapsPlugin.GuardianIdolChance.Value;

            // The guardian's own species drops, extra times over.
            for (int i = 0; i < TreasureMapsPlugin.GuardianExtraDropRolls.Value; i++)
            {
                // A configured value of zero or less gives no extra species drops.
                CharacterDrop.DropItems(characterDrop.GenerateDropList(), center, 0.5f, false);
            }
            // The biome chest table's items, dropped around the body.
            foreach (ItemDrop.ItemData item in RollChestTable(biome, extraChestRolls))
            {
                if (item.m_dropPrefab == null)
                {
                    continue;
                }
                ItemDrop.DropItem(item, 0, center + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }

            foreach (Reward reward in RollBonus(biome, idolChance))
            {
                DropStack(reward.Prefab, reward.Amount, center);
            }
        }

        /// <summary>Bait level of a fishing rod's current bait, 0 for anything else.</summary>
        internal static int BaitLevel(string baitPrefab)
        {
            if (string.IsNullOrEmpty(baitPrefab))
            {
                return 0;
            }
            foreach (string entry in BiomeCatalog.SplitList(TreasureMapsPlugin.BaitLevels.Value))
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2 && parts[0].Trim().Equals(baitPrefab, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int level))
                {
                    return Mathf.Max(0, level);
                }
            }
            return 0;
        }

        /// <summary>Fishing payout: the biome chest table straight into the player's
        /// inventory, falling back to the ground per item. Better bait adds rolls, value,
        /// idol chance and gem quality.</summary>
        internal static void GiveFishingLoot(Player player, Heightmap.Biome biome, int baitLevel)
        {
            Inventory inventory = player.GetInventory();
            Vector3 dropPoint = player.transform.position + Vector3.up;
            float extra = baitLevel * TreasureMapsPlugin.BaitExtraRollsPerLevel.Value;
            int rolls = TreasureMapsPlugin.FishingLootRolls.Value + Mathf.FloorToInt(extra);
            // The fraction of extra rolls becomes a chance of one more, e.g. 2.3 extra gives 2
            // rolls plus a 30% chance of a third.
            if (UnityEngine.Random.value < extra - Mathf.Floor(extra))
            {
                rolls++;
            }
            // Bait value bonus is a percent per level, e.g. level 2 at 10 gives a multiplier of
            // 1.2.
            float valueMultiplier = 1f + baitLevel * TreasureMapsPlugin.BaitValueBonusPerLevel.Value / 100f;
            float idolChance = TreasureMapsPlugin.FishingIdolChance.Value + baitLevel * TreasureMapsPlugin.BaitIdolBonusPerLevel.Value;
            float gemTierBonus = baitLevel * TreasureMapsPlugin.BaitGemTierPerLevel.Value;
            foreach (ItemDrop.ItemData item in RollChestTable(biome, rolls))
            {
                if (item.m_dropPrefab == null)
                {
                    continue;
                }
                if (inventory.CanAddItem(item))
                {
                    inventory.AddItem(item);
                }
                else
                {
                    ItemDrop.DropItem(item, 0, dropPoint, Quaternion.identity);
                }
            }
            foreach (Reward reward in RollBonus(biome, idolChance, valueMultiplier, gemTierBonus))
            {
                GiveStack(inventory, reward.Prefab, reward.Amount, dropPoint);
            }
        }

        /// <summary>Inventory first (splitting over stack limits), ground for what doesn't fit.</summary>
        internal static void GiveStack(Inventory inventory, string prefabName, int amount, Vector3 position)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                return;
            }
            // A stack size of at least 1 keeps the loop moving even if an item reports zero.
            int stackMax = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int part = Mathf.Min(amount, stackMax);
                amount -= part;
                // Each stack-sized part is checked separately, so a reward can end up partly in
                // the inventory and partly on the ground.
                if (inventory.CanAddItem(prefab, part))
                {
                    inventory.AddItem(prefab, part);
                }
                else
                {
                    DropStack(prefabName, part, position);
                }
            }
        }

        private static void DropStack(string prefabName, int amount, Vector3 center)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                return;
            }
            int stackMax = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int part = Mathf.Min(amount, stackMax);
                amount -= part;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, center + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop drop = instance.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // Dropped items take the current world level.
                    drop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                    drop.SetStack(part);
                }
                Rigidbody body = instance.GetComponent<Rigidbody>();
                if (body != null)
                {
                    Vector3 direction = UnityEngine.Random.insideUnitSphere;
                    // Only the upward half is kept, so the force never pushes the stack into the
                    // ground.
                    if (direction.y < 0f)
                    {
                        direction.y = -direction.y;
                    }
                    body.AddForce(direction * 5f, ForceMode.VelocityChange);
                }
            }
        }
    }
}
