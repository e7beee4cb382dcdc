/*
 * Builds and queries the catalog of biomes that treasure maps and bounties are offered for, and
 * the ocean, which only offers Derelict Karve maps. BindConfig must run first: it binds every
 * setting through the plugin's Admin helper and fills All, which every other method searches, in
 * biome order with the ocean first. Price, stock, unlock and loot-tier queries read those live
 * config entries each time they are called. Guardian lists, chest prefabs and the beaten-biome
 * lists are built lazily from the running ZNetScene and spawn lists and cached per biome.
 * ClearCaches empties these caches and runs whenever the Guardians or ChestPrefabs settings
 * change.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TreasureMaps
{

    // Builds the list of biomes treasure maps are sold for, with their prices, stock, unlock rules,
    // guardians and chests, all read from the configuration.
    internal static class BiomeCatalog
    {
        /// <summary>
        /// Default bounty payouts indexed by tier minus one, so tier 1 (Meadows) pays 100 and tier
        /// 8 (DeepNorth) pays 1800; see DefaultBountyReward for out-of-range tiers.
        /// </summary>
        private static readonly int[] DefaultBountyRewards = { 100, 200, 350, 500, 750, 1000, 1400, 1800 };

        /// <summary>
        /// Defaults and AcceptableValueRange bounds for the entries bound below; each Min is 0
        /// because a stock of 0 means the map is not sold and a price of 0 is accepted.
        /// </summary>
        private const int DefaultOceanPrice = 500;
        private const int MinPrice = 0;
        private const int MaxPrice = 100000;
        private const int DefaultChestMapStock = 1;
        private const int MinChestMapStock = 0;
        private const int MaxChestMapStock = 50;
        private const int DefaultGuardianMapStock = 1;
        private const int MinGuardianMapStock = 0;
        private const int MaxGuardianMapStock = 50;
        private const int DefaultFishingMapStock = 1;
        private const int MinFishingMapStock = 0;
        private const int MaxFishingMapStock = 50;
        private const int DefaultShipwreckMapStock = 1;
        private const int MinShipwreckMapStock = 0;
        private const int MaxShipwreckMapStock = 50;
        private const int DefaultOceanHildirChestsNeeded = 1;
        private const int MinHildirChestsNeeded = 0;
        /// <summary>
        /// Capped at HildirChests.Total, so the setting can never ask for more returned chests than
        /// exist.
        /// </summary>
        private const int MaxHildirChestsNeeded = HildirChests.Total;
        private const int DefaultBountyMapStock = 1;
        private const int MinBountyMapStock = 0;
        private const int MaxBountyMapStock = 50;
        private const int MinBountyReward = 0;
        private const int MaxBountyReward = 100000;
        // The most RestockPriceVariation may swing a price, in percent.
        private const float MostRestockVariationPercent = 90f;
        // Turns the variation setting from percent into a fraction.
        private const float Percent = 100f;
        // How many boss keys the latest-boss-beaten scan reads.
        private const int MostBossKeys = 30;
        // The price gets rounded to this interval after the swing.
        private const int PriceRounding = 10;
        // Mixers that scatter the restock seed: for the period, the biome, the hunt kind and the map rolls.
        private const int PeriodMixer = 73856093;
        private const int BiomeMixer = 19349663;
        private const int KindMixer = 83492791;
        private const int RollMixer = 22695477;
        /// <summary>
        /// Every biome definition in insertion order: the ocean first, then land tiers 1 to 8. Get
        /// and LootBiome return the first match, so this order matters.
        /// </summary>
        internal static readonly List<BiomeDef> All = new List<BiomeDef>();
        /// <summary>
        /// Guardian prefabs per biome, empty lists included, kept until ClearCaches runs.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, List<GameObject>> guardianCache =
            new Dictionary<Heightmap.Biome, List<GameObject>>();
        /// <summary>
        /// Chest prefab per biome. A stored null is looked up again on the next call, because
        /// GetChestPrefab only trusts non-null entries.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, GameObject> chestCache =
            new Dictionary<Heightmap.Biome, GameObject>();
        /// <summary>
        /// The hard-coded guardian names per biome. They are used only when neither the Guardians
        /// setting nor the spawn lists yield a creature. They are written by Add and AddOcean and
        /// never cleared.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, string> FallbackGuardians =
            new Dictionary<Heightmap.Biome, string>();

        // Creature factions that should never be picked as a guardian.
        private static readonly HashSet<Character.Faction> ExcludedFactions = new HashSet<Character.Faction>
        {
            Character.Faction.Players,
            Character.Faction.SeaMonsters,
            Character.Faction.Boss,
            Character.Faction.PlayerSpawned,
            Character.Faction.TrainingDummy,
            Character.Faction.Dverger
        };

        // Fills the maps from the configuration. Call this once after the game objects are ready.
        internal static void BindConfig(TreasureMapsPlugin plugin)
        {
            // Emptying the list first means a second call rebuilds the catalog instead of
            // appending duplicate biomes.
            All.Clear();
            // The ocean goes in first so it sits at the front of All. Land biomes follow in tier
            // order, which LootBiome's first-match search relies on.
            AddOcean(plugin);
            // Arguments after the token are tier, default price, default HildirChestsNeeded,
            // default chest prefabs, fallback guardians, chest-name keywords, idol keywords,
            // default bounty creatures and default dungeon bounty creatures.
            Add(plugin, Heightmap.Biome.Meadows, "Meadows", "$tm_biome_meadows", 1, 100, 1,
                "TreasureChest_meadows", "Greyling,Boar,Neck",
                new[] { "meadows" }, new[] { "wood" }, "Boar,Neck,Greydwarf", string.Empty);
            Add(plugin, Heightmap.Biome.BlackForest, "BlackForest", "$tm_biome_blackforest", 2, 250, 1,
                "TreasureChest_blackforest", "Greydwarf_Elite,Greydwarf_Shaman,Troll,Skeleton",
                new[] { "blackforest", "forest" }, new[] { "bronze" }, "Greydwarf_Elite,Greydwarf_Shaman,Troll",
                "Skeleton_Poison,Troll,Ghost");
            Add(plugin, Heightmap.Biome.Swamp, "Swamp", "$tm_biome_swamp", 3, 450, 2,
                "TreasureChest_swamp", "Draugr,Draugr_Elite,Wraith,Abomination",
                new[] { "swamp" }, new[] { "iron" }, "Draugr_Elite,Abomination,Wraith", "Draugr_Elite,BlobElite");
            Add(plugin, Heightmap.Biome.Mountain, "Mountain", "$tm_biome_mountain", 4, 700, 2,
                "TreasureChest_mountains", "Wolf,Fenring,StoneGolem,Ulv",
                new[] { "mountain" }, new[] { "silver" }, "Wolf,Fenring,StoneGolem", "Fenring_Cultist,Ulv");
            Add(plugin, Heightmap.Biome.Plains, "Plains", "$tm_biome_plains", 5, 1000, 2,
                "TreasureChest_heath,TreasureChest_plains_stone", "Goblin,GoblinBrute,GoblinShaman,Lox",
                new[] { "plains", "heath" }, new[] { "blackmetal" }, "GoblinBrute,GoblinShaman,Lox", string.Empty);
            Add(plugin, Heightmap.Biome.Mistlands, "Mistlands", "$tm_biome_mistlands", 6, 1400, 3,
                "TreasureChest_dvergrtower,TreasureChest_dvergrtown", "Seeker,SeekerBrute",
                new[] { "mistlands", "dvergr" }, new[] { "blackmarble", "marble" }, "SeekerBrute,Seeker",
                "SeekerBrute,Seeker");
            Add(plugin, Heightmap.Biome.AshLands, "AshLands", "$tm_biome_ashlands", 7, 1900, 3,
                "TreasureChest_charredfortress",
                "Charred_Melee,Charred_Archer,Charred_Mage,Morgen,Asksvin",
                new[] { "ashland", "charred" }, new[] { "flametal" }, "Charred_Melee,Charred_Mage,Morgen,Asksvin",
                "Morgen");
            // DeepNorth has no default chest prefab, fallback guardian or bounty creatures. Its
            // chest comes from the keyword scan or the generic fallbacks, and its guardians come
            // from the spawn lists or the Guardians setting.
            Add(plugin, Heightmap.Biome.DeepNorth, "DeepNorth", "$tm_biome_deepnorth", 8, 2500, 3,
                string.Empty, string.Empty,
                new[] { "deepnorth", "north", "jotun" }, new[] { "bloodgold" }, string.Empty, string.Empty);
        }

        /// <summary>
        /// Binds one land biome's settings under its own section and records its fallback
        /// guardians. The hard-coded values passed in are only defaults; after binding, all queries
        /// read the config entries.
        /// </summary>
        private static void Add(TreasureMapsPlugin plugin, Heightmap.Biome biome, string key, string token, int tier,
            int price, int chestsNeeded, string chests, string fallbackGuardians,
            string[] chestKeywords, string[] idolKeywords, string bountyCreatures, string bountyDungeonCreatures)
        {
            // For example, tier 2 and key "BlackForest" give the section "Biome 2 - BlackForest",
            // so sections sort by tier.
            string section = $"Biome {tier} - {key}";
            BiomeDef def = new BiomeDef
            {
                Biome = biome,
                Key = key,
                NameToken = token,
                Tier = tier,
                ChestKeywords = chestKeywords,
                IdolKeywords = idolKeywords,
                Kinds = new[] { HuntKind.Chest, HuntKind.Guardian, HuntKind.Fishing }
            };
            def.Enabled = plugin.Admin(section, "Enabled", true, "Sell treasure maps for this biome.", null);
            def.Price = plugin.Admin(section, "Price", price,
                    "Coin price of this biome's Treasure Chest map when Pricing is set to Set. Guardian Hunt and Fishing Treasure maps cost this times their price multipliers. Harder biomes cost more by default.",
                    new AcceptableValueRange<int>(MinPrice, MaxPrice));
            def.ChestStock = plugin.Admin(section, "ChestMapStock", DefaultChestMapStock,
                    "Treasure Chest maps of this biome Hildir has per restock period (shared by everyone). 0 = not sold.",
                    new AcceptableValueRange<int>(MinChestMapStock, MaxChestMapStock));
            def.GuardianStock = plugin.Admin(section, "GuardianMapStock", DefaultGuardianMapStock,
                    "Guardian Hunt maps of this biome Hildir has per restock period (shared by everyone). 0 = not sold.",
                    new AcceptableValueRange<int>(MinGuardianMapStock, MaxGuardianMapStock));
            def.FishingStock = plugin.Admin(section, "FishingMapStock", DefaultFishingMapStock,
                    "Fishing Treasure maps of this biome Hildir has per restock period (shared by everyone). 0 = not sold.",
                    new AcceptableValueRange<int>(MinFishingMapStock, MaxFishingMapStock));
            def.HildirChestsNeeded = plugin.Admin(section, "HildirChestsNeeded", chestsNeeded,
                    "How many of Hildir's lost chests must have been returned to her before this biome's maps are sold. Bounties are always available.",
                    new AcceptableValueRange<int>(MinHildirChestsNeeded, MaxHildirChestsNeeded));
            def.RequiredKey = plugin.Admin(section, "ExtraRequiredKey", string.Empty,
                    "Global or player key also needed before this biome's maps are sold, on top of HildirChestsNeeded. Empty = no extra requirement.",
                    null);
            def.Guardians = plugin.Admin(section, "Guardians", string.Empty,
                    "Comma-separated creature prefabs used as guardians. Empty = use the creatures that naturally spawn in this biome. If none are found, these are used: " +
                    fallbackGuardians, null);
            def.ChestPrefabs = plugin.Admin(section, "ChestPrefabs", chests,
                    "Comma-separated chest prefabs (first one found is used). The chest's own loot table is the biome loot. Empty or missing = auto-detect a TreasureChest prefab for this biome.",
                    null);
            def.BountyStock = plugin.Admin(section, "BountyMapStock", DefaultBountyMapStock,
                    "Free bounties for this biome on the Bounties board per bounty refresh (shared by everyone). 0 = no bounties for this biome.",
                    new AcceptableValueRange<int>(MinBountyMapStock, MaxBountyMapStock));
            // Tier 4 (Mountain) defaults to 500 coins, read from DefaultBountyRewards.
            def.BountyReward = plugin.Admin(section, "BountyReward", DefaultBountyReward(tier),
                    "Coins Hildir pays each player who turns in a killed bounty of this biome. Harder biomes pay more by default.",
                    new AcceptableValueRange<int>(MinBountyReward, MaxBountyReward));
            def.DungeonLocations = plugin.Admin(section, "DungeonLocations", DefaultDungeons(key),
                    "Comma-separated location name prefixes of this biome's dungeons. Bounties can lead inside one of them (see BountyDungeonChance). Empty = this biome's bounties are always outdoors.",
                    null);
            def.BountyCreatures = plugin.Admin(section, "BountyCreatures", bountyCreatures,
                    "Comma-separated creature prefabs that can be this biome's bounty target outdoors. Empty = use this biome's Guardians.", null);
            def.DungeonBosses = plugin.Admin(section, "BountyDungeonCreatures", bountyDungeonCreatures,
                    "Comma-separated creature prefabs that can be this biome's bounty target inside a dungeon. Creatures from this list that live in the dungeon the bounty is in are picked first. Empty = the toughest creature that naturally spawns in that dungeon.",
                    null);
            def.Metals = plugin.Admin(section, "Metals", DefaultMetals(key),
                    "Comma-separated metal bar prefabs that can be found in this biome's treasure (one is picked each time, see MetalChance under 4 - Loot). Empty = no metal.", null);
            // A change to the guardian or chest lists makes every cached lookup stale, so all
            // caches are dropped and rebuilt on the next query.
            def.Guardians.SettingChanged += (sender, args) => ClearCaches();
            def.ChestPrefabs.SettingChanged += (sender, args) => ClearCaches();
            // The indexer overwrites any earlier entry, so rebinding keeps one fallback string per
            // biome.
            FallbackGuardians[biome] = fallbackGuardians;
            All.Add(def);
        }

        /// <summary>
        /// Binds the ocean's settings. Unlike land biomes, it has no chest, guardian, fishing or
        /// bounty stock entries, so StockOf returns 0 for those kinds. It also adds the two
        /// boss-key settings that drive its loot tier.
        /// </summary>
        private static void AddOcean(TreasureMapsPlugin plugin)
        {
            const string section = "Biome 0 - Ocean";
            BiomeDef def = new BiomeDef
            {
                Biome = Heightmap.Biome.Ocean,
                Key = "Ocean",
                NameToken = "$tm_biome_ocean",
                Tier = 0,
                ChestKeywords = new[] { "shipwreck" },
                IdolKeywords = new string[0],
                // The ocean only sells Derelict Karve maps.
                Kinds = new[] { HuntKind.Shipwreck }
            };
            def.Enabled = plugin.Admin(section, "Enabled", true, "Sell Derelict Karve maps.", null);
            def.Price = plugin.Admin(section, "Price", DefaultOceanPrice, "Coin price of a Derelict Karve map when Pricing is set to Set.", new AcceptableValueRange<int>(MinPrice, MaxPrice));
            def.ShipwreckStock = plugin.Admin(section, "ShipwreckMapStock", DefaultShipwreckMapStock,
                "Derelict Karve maps Hildir has per restock period (shared by everyone). 0 = not sold.", new AcceptableValueRange<int>(MinShipwreckMapStock, MaxShipwreckMapStock));
            def.HildirChestsNeeded = plugin.Admin(section, "HildirChestsNeeded", DefaultOceanHildirChestsNeeded,
                "How many of Hildir's lost chests must have been returned to her before Derelict Karve maps are sold.", new AcceptableValueRange<int>(MinHildirChestsNeeded, MaxHildirChestsNeeded));
            def.RequiredKey = plugin.Admin(section, "ExtraRequiredKey", string.Empty,
                "Global or player key also needed before this map is sold, on top of HildirChestsNeeded. Empty = no extra requirement.", null);
            def.LootFollowsBosses = plugin.Admin(section, "LootFollowsBosses", true,
                "If on, the derelict's loot matches the biome of the last boss beaten, and gets better with each boss. If off, it matches the best biome whose maps are unlocked.", null);
            // Each key's position gives the tier: the first key is tier 1, the seventh
            // (defeated_fader) is tier 7. BossTier and BossMask both rely on this order.
            def.LootBossKeys = plugin.Admin(section, "LootBossKeys",
                "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader",
                "Comma-separated boss keys in biome order (Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands, Ashlands, Deep North). The derelict's loot uses the biome of the latest key that is set. No key set = Meadows loot.", null);
            def.Guardians = plugin.Admin(section, "Guardians", "Serpent",
                "Comma-separated sea creature prefabs that guard the derelict karve.", null);
            def.Guardians.SettingChanged += (sender, args) => ClearCaches();
            // Stored after binding, so the fallback stays "Serpent" even if the setting is later
            // changed or emptied.
            FallbackGuardians[def.Biome] = "Serpent";
            All.Add(def);
        }

        /// <summary>
        /// Clamps the tier to the table's range before indexing: tier 3 reads index 2 and returns
        /// 350, tier 0 reads index 0 and returns 100, and tier 9 reads index 7 and returns 1800.
        /// </summary>
        private static int DefaultBountyReward(int tier)
        {
            int index = Mathf.Clamp(tier, 1, DefaultBountyRewards.Length) - 1;
            return DefaultBountyRewards[index];
        }

        // Which ore bars can be found in each biome's treasure by default.
        private static string DefaultMetals(string key)
        {
            // Meadows, Mistlands and DeepNorth fall to the default case, so their Metals setting
            // starts empty and their treasure holds no metal unless configured.
            switch (key)
            {
                case "BlackForest":
                    return "Copper,Tin,Bronze";
                case "Swamp":
                    return "Iron";
                case "Mountain":
                    return "Silver";
                case "Plains":
                    return "BlackMetal";
                case "AshLands":
                    return "FlametalNew";
                default:
                    return string.Empty;
            }
        }

        // Which dungeon location prefixes a bounty of each biome can lead into, by default.
        private static string DefaultDungeons(string key)
        {
            // Biomes without a case start with no dungeons, so their bounties stay outdoors unless
            // DungeonLocations is filled in.
            switch (key)
            {
                case "BlackForest": return "Crypt,TrollCave";
                case "Swamp": return "SunkenCrypt";
                case "Mountain": return "MountainCave";
                case "Mistlands": return "Mistlands_DvergrTownEntrance";
                case "AshLands": return "MorgenHole";
                default: return string.Empty;
            }
        }

        // True once this biome has at least one dungeon location listed, so a dungeon-only bounty can be
        // offered for it. Reads the live config entry, which defaults to the list above.
        internal static bool HasDungeons(BiomeDef def)
        {
            // The entry is read through SplitList, so a value such as " , " counts as zero
            // dungeons. A null def or an unbound entry also returns false.
            return def != null && def.DungeonLocations != null && SplitList(def.DungeonLocations.Value).Count > 0;
        }

        // The tier whose loot a biome's maps use. Land biomes use their own. The ocean uses the biome of
        // the last boss beaten when LootFollowsBosses is on, otherwise the best biome that is unlocked.
        internal static int EffectiveTier(BiomeDef def)
        {
            // A missing definition is treated as tier 1 (Meadows-level loot).
            if (def == null)
            {
                return 1;
            }
            if (!def.IsOcean)
            {
                return def.Tier;
            }
            Player player = Player.m_localPlayer;
            if (def.LootFollowsBosses != null && def.LootFollowsBosses.Value)
            {
                // Boss mode: the tier of the latest boss key set, capped at the highest land tier.
                return BossTier(def, player);
            }
            // Unlock mode starts at 1, so Meadows-level loot is returned even when no land biome
            // is unlocked. Enabled is not checked, so a disabled biome that is unlocked still
            // counts. For example, with two chests returned and no extra keys, tiers 1 to 5 pass
            // the default thresholds and Mistlands (which needs 3) does not, giving 5.
            int best = 1;
            foreach (BiomeDef other in All)
            {
                if (!other.IsOcean && other.Tier > best && IsUnlocked(other, player))
                {
                    best = other.Tier;
                }
            }
            return best;
        }

        // The biome of the latest boss key that is set (global or on the player), or the Meadows when
        // none is.
        private static int BossTier(BiomeDef def, Player player)
        {
            // Walks the configured key list in order. Position i stands for tier i+1, and each key
            // counts if it is set as a global key or as a unique key on the given player.
            List<string> keys = SplitList(def.LootBossKeys != null ? def.LootBossKeys.Value : string.Empty);
            int best = 1;
            for (int i = 0; i < keys.Count; i++)
            {
                string key = keys[i];
                bool global = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
                bool personal = player != null && player.HaveUniqueKey(key);
                if (global || personal)
                {
                    // The highest position wins, whatever earlier keys are set. With the default
                    // list, if only defeated_bonemass (position 2) is set, best becomes 3, the
                    // Swamp tier.
                    best = Mathf.Max(best, i + 1);
                }
            }
            // Finds the highest land tier (8 with the default catalog). Extra keys beyond that
            // count, such as a ninth key, are capped to it.
            int max = 1;
            foreach (BiomeDef other in All)
            {
                if (!other.IsOcean && other.Tier > max)
                {
                    max = other.Tier;
                }
            }
            return Mathf.Min(best, max);
        }

        // Which of the ocean's boss keys are set (global or on the player), one bit per key.
        internal static int BossMask()
        {
            // Searches for the ocean definition. If more than one were present, the last one in
            // All would be used.
            BiomeDef ocean = null;
            foreach (BiomeDef def in All)
            {
                if (def.IsOcean)
                {
                    ocean = def;
                }
            }
            // Before BindConfig has run, or without an ocean entry, no key is reported as set.
            if (ocean == null)
            {
                return 0;
            }
            int mask = 0;
            List<string> keys = SplitList(ocean.LootBossKeys != null ? ocean.LootBossKeys.Value : string.Empty);
            Player player = Player.m_localPlayer;
            // Reads at most MostBossKeys keys, so bit i stays within 1 << 29 and the mask is never
            // negative.
            for (int i = 0; i < keys.Count && i < MostBossKeys; i++)
            {
                if ((ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(keys[i])) ||
                    (player != null && player.HaveUniqueKey(keys[i])))
                {
                    // For example, defeated_eikthyr and defeated_bonemass set with the default
                    // list gives 1 | 4 = 5.
                    mask |= 1 << i;
                }
            }
            return mask;
        }

        /// <summary>
        /// Beaten-biome lists keyed by the caller's own biome. They are valid only while the boss
        /// mask equals beatenCacheMask.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, List<Heightmap.Biome>> beatenCache =
            new Dictionary<Heightmap.Biome, List<Heightmap.Biome>>();
        /// <summary>
        /// BossMask never returns a negative number, so -1 forces the first call after a reset to
        /// rebuild the cache.
        /// </summary>
        private static int beatenCacheMask = -1;

        // The biomes (other than the given one) whose loot the derelict can show under LootFollowsBosses,
        // every chest biome at or below the latest boss beaten.
        internal static List<Heightmap.Biome> BeatenBiomesBesides(Heightmap.Biome own)
        {
            // The cache is thrown away whenever the set of beaten bosses changes, so a newly set
            // key shows up on the next call.
            int mask = BossMask();
            if (mask != beatenCacheMask)
            {
                beatenCache.Clear();
                beatenCacheMask = mask;
            }
            List<Heightmap.Biome> cached;
            if (beatenCache.TryGetValue(own, out cached))
            {
                // The same list object is handed to every caller until the cache is cleared.
                return cached;
            }
            List<Heightmap.Biome> result = new List<Heightmap.Biome>();
            // The tier is the highest set bit plus one, not the number of bits set. Mask 5 (binary
            // 101) gives tier 3, and mask 0 leaves tier 0, which excludes every land biome and
            // yields an empty list.
            int tier = 0;
            for (int i = 0; i < MostBossKeys; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    tier = i + 1;
                }
            }
            BiomeDef ownDef = Get(own);
            foreach (BiomeDef def in All)
            {
                // Skips the ocean, disabled biomes, biomes above the beaten tier, and any biome
                // sharing the caller's tier, which includes the caller itself. If own has no
                // definition, no tier is excluded on that basis.
                if (def.IsOcean || !def.Enabled.Value || def.Tier > tier ||
                    (ownDef != null && def.Tier == ownDef.Tier))
                {
                    continue;
                }
                // A biome with no resolvable chest prefab has no loot to show, so it is left out.
                if (GetChestPrefab(def.Biome) == null)
                {
                    continue;
                }
                result.Add(def.Biome);
            }
            beatenCache[own] = result;
            return result;
        }

        /// <summary>
        /// Resets the beaten-biome cache alone. ClearCaches calls it along with the other resets.
        /// </summary>
        internal static void ClearBeaten()
        {
            beatenCache.Clear();
            beatenCacheMask = -1;
        }

        /// <summary>
        /// Linear search in All order that returns the first definition for the biome, or null if
        /// the biome is not in the catalog or BindConfig has not run.
        /// </summary>
        internal static BiomeDef Get(Heightmap.Biome biome)
        {
            foreach (BiomeDef def in All)
            {
                if (def.Biome == biome)
                {
                    return def;
                }
            }
            return null;
        }

        /// <summary>
        /// Drops this class's three caches and then calls Clear on HildirChests, IdolCatalog and
        /// GemCatalog, so every lookup is rebuilt from current settings on its next use.
        /// </summary>
        internal static void ClearCaches()
        {
            guardianCache.Clear();
            chestCache.Clear();
            ClearBeaten();
            HildirChests.Clear();
            IdolCatalog.Clear();
            GemCatalog.Clear();
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones. " Boar, ,Neck " gives ["Boar",
        /// "Neck"], and null or "" gives an empty list. Duplicates and letter case are kept.
        /// </summary>
        internal static List<string> SplitList(string raw)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(raw))
            {
                return list;
            }
            foreach (string piece in raw.Split(','))
            {
                string trimmed = piece.Trim();
                if (trimmed.Length > 0)
                {
                    list.Add(trimmed);
                }
            }
            return list;
        }

        // What a map of this biome and kind costs. Bounties return their scaled price unchanged; every
        // other kind gets this restock's price swing.
        internal static int PriceOf(BiomeDef def, HuntKind kind)
        {
            // Passes the configured price through TreasureValue.Price first. Bounties enter with a
            // configured price of 0 from ConfiguredPrice.
            int price = TreasureValue.Price(def, kind, ConfiguredPrice(def, kind));
            // A non-positive price or a bounty is returned as is, without the restock swing.
            if (price <= 0 || kind == HuntKind.Bounty)
            {
                return price;
            }
            // The variation swings the price, and the result gets rounded to PriceRounding.
            int swung = Mathf.RoundToInt(price * RestockSwing(def, kind) / PriceRounding) * PriceRounding;
            return Mathf.Max(0, swung);
        }

        // This restock period's pricing factor, between 1-RestockPriceVariation/100 and
        // 1+RestockPriceVariation/100 (the variation is capped at MostRestockVariationPercent). It is
        // drawn from the restock period, the biome, the kind, the world seed and the current map rolls.
        // 0 holds every price still.
        private static float RestockSwing(BiomeDef def, HuntKind kind)
        {
            // The setting is clamped to 0..90 and turned into a fraction. A setting of 20 gives
            // 0.2, so the factor lies in [0.8, 1.2). The 90 cap keeps the factor at or above 0.1.
            float variation = Mathf.Clamp(TreasureMapsPlugin.RestockPriceVariation.Value, 0f, MostRestockVariationPercent) / Percent;
            if (variation <= 0f)
            {
                return 1f;
            }
            // With no WorldGenerator yet, the world seed contributes 0 to the seed.
            int worldSeed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
            // Multiplication binds tighter than XOR, so each input is scaled by its own mixer
            // before the XOR. The same period, biome, kind, world seed and map-roll count always
            // rebuild the same generator, so every call in one restock period sees the same price.
            // Kind is offset by one so the first enum value still affects the seed.
            System.Random draw = new System.Random(TreasureHuntManager.CurrentPeriod() * PeriodMixer ^
                                                   (int)def.Biome * BiomeMixer ^ ((int)kind + 1) * KindMixer ^
                                                   worldSeed ^ TreasureHuntManager.MapRolls * RollMixer);
            // NextDouble lies in [0,1), mapped to [-1,1) and scaled by the variation.
            return 1f + (float)(draw.NextDouble() * 2.0 - 1.0) * variation;
        }

        // The map's configured price, before any scaling.
        private static int ConfiguredPrice(BiomeDef def, HuntKind kind)
        {
            // Guardian and Fishing maps scale the biome price by their global multipliers; with a
            // multiplier of 1.5, a 700-coin biome gives 1050. Chest and Shipwreck maps use the
            // price as is, and bounties cost nothing.
            switch (kind)
            {
                case HuntKind.Guardian:
                    return Mathf.RoundToInt(def.Price.Value * TreasureMapsPlugin.GuardianPriceMultiplier.Value);
                case HuntKind.Fishing:
                    return Mathf.RoundToInt(def.Price.Value * TreasureMapsPlugin.FishingPriceMultiplier.Value);
                case HuntKind.Bounty:
                    return 0;
                default:
                    return def.Price.Value;
            }
        }

        // Maps of this kind Hildir has per restock period for this biome. 0 = not sold.
        internal static int StockOf(BiomeDef def, HuntKind kind)
        {
            // An entry that was never bound reads as 0. For example, the ocean has no ChestStock,
            // so a Chest query on it returns 0. The default case covers Chest and any other kind.
            switch (kind)
            {
                case HuntKind.Guardian:
                    return def.GuardianStock != null ? def.GuardianStock.Value : 0;
                case HuntKind.Fishing:
                    return def.FishingStock != null ? def.FishingStock.Value : 0;
                case HuntKind.Shipwreck:
                    return def.ShipwreckStock != null ? def.ShipwreckStock.Value : 0;
                case HuntKind.Bounty:
                    return def.BountyStock != null ? def.BountyStock.Value : 0;
                default:
                    return def.ChestStock != null ? def.ChestStock.Value : 0;
            }
        }

        // True if this biome offers maps of this kind at all.
        internal static bool Offers(BiomeDef def, HuntKind kind)
        {
            // Bounties depend only on BountyStock. The ocean has no bounty entry, so it is
            // excluded explicitly.
            if (kind == HuntKind.Bounty)
            {
                // The ocean never offers bounties.
                return !def.IsOcean && def.BountyStock != null && def.BountyStock.Value > 0;
            }
            // Other kinds are read from the Kinds array alone. A kind listed there is offered even
            // when its stock is 0, since StockOf handles that separately.
            return Array.IndexOf(def.Kinds, kind) >= 0;
        }

        // True if the player is allowed to find this biome's maps yet.
        internal static bool IsUnlocked(BiomeDef def, Player player)
        {
            // The returned-chest requirement comes first. A biome needing 0 chests always passes
            // this check.
            if (HildirChests.Returned() < def.HildirChestsNeeded.Value)
            {
                return false;
            }
            // A null or blank key means no extra requirement. Otherwise, either a world-wide
            // global key or a unique key on the given player unlocks the biome.
            string required = (def.RequiredKey.Value ?? string.Empty).Trim();
            if (required.Length == 0)
            {
                return true;
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(required))
            {
                return true;
            }
            return player != null && player.HaveUniqueKey(required);
        }

        // True if any maps are still locked for this player (so the "more maps" hint should show).
        internal static bool AnyLocked(Player player)
        {
            // Disabled biomes are never counted as locked, so they can't keep the hint showing.
            foreach (BiomeDef def in All)
            {
                if (def.Enabled.Value && !IsUnlocked(def, player))
                {
                    return true;
                }
            }
            return false;
        }

        // Picks a random guardian prefab for a biome, or null if this biome has none.
        internal static GameObject PickGuardian(Heightmap.Biome biome)
        {
            List<GameObject> list = GetGuardians(biome);
            if (list.Count == 0)
            {
                return null;
            }
            // Range's integer form excludes its upper bound, so any index from 0 to Count-1 can be
            // chosen.
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        // Every creature prefab that can be this biome's guardian, whether it comes from the Guardians
        // config list, the creatures that naturally spawn there (read from the spawn lists), or the
        // built-in fallback. Empty if the biome has no usable guardian at all.
        internal static List<GameObject> GetGuardians(Heightmap.Biome biome)
        {
            // Empty results are cached too, so a biome without guardians is not searched again
            // until ClearCaches runs.
            List<GameObject> cached;
            if (guardianCache.TryGetValue(biome, out cached))
            {
                return cached;
            }
            List<GameObject> result = new List<GameObject>();
            BiomeDef def = Get(biome);
            // Without a ZNetScene, prefabs can't be resolved. The empty list returned here is not
            // cached, so a later call retries.
            if (ZNetScene.instance == null)
            {
                return result;
            }
            // 1) The configured Guardians list.
            if (def != null)
            {
                // Only names that resolve to a prefab with a Character component are kept, and
                // each prefab is kept once.
                AddNamedCreatures(result, def.Guardians.Value);
            }
            // 2) The actual creatures that spawn in this biome naturally.
            if (result.Count == 0)
            {
                AddSpawnSystemCreatures(result, biome);
            }
            // 3) The built-in fallback list.
            if (result.Count == 0 && FallbackGuardians.TryGetValue(biome, out string fallback))
            {
                AddNamedCreatures(result, fallback);
            }
            guardianCache[biome] = result;
            return result;
        }

        /// <summary>
        /// Resolves each name through ZNetScene, so ZNetScene.instance must be set. Callers check
        /// this before calling.
        /// </summary>
        private static void AddNamedCreatures(List<GameObject> result, string raw)
        {
            foreach (string name in SplitList(raw))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null && prefab.GetComponent<Character>() != null && !result.Contains(prefab))
                {
                    result.Add(prefab);
                }
            }
        }

        // Reads every SpawnSystemList's spawn rules and keeps the creatures that spawn on land in this
        // biome and no harder one, skipping bosses, flyers, excluded factions, event spawns and anything
        // on the GuardianBlacklist.
        private static void AddSpawnSystemCreatures(List<GameObject> result, Heightmap.Biome biome)
        {
            // Blacklist matching ignores case, so "troll" also blocks "Troll".
            HashSet<string> blacklist = new HashSet<string>(SplitList(TreasureMapsPlugin.GuardianBlacklist.Value),
                StringComparer.OrdinalIgnoreCase);
            foreach (SpawnSystemList list in SpawnLists())
            {
                if (list == null || list.m_spawners == null)
                {
                    continue;
                }
                foreach (SpawnSystem.SpawnData data in list.m_spawners)
                {
                    // Skips disabled entries, entries whose biome mask doesn't include this biome,
                    // entries that also cover a harder biome, underwater entries (negative max
                    // altitude), entries needing ocean depth, entries with m_outsideLava off,
                    // entries tied to a persistent event, and blacklisted prefabs.
                    if (data == null || !data.m_enabled || data.m_devDisabled || data.m_prefab == null ||
                        (data.m_biome & biome) == 0 || ReachesHarderBiome(data.m_biome, biome) ||
                        data.m_maxAltitude < 0f || data.m_minOceanDepth > 0f || !data.m_outsideLava ||
                        !string.IsNullOrEmpty(data.m_requiredPersistentEvent) || blacklist.Contains(data.m_prefab.name))
                    {
                        continue;
                    }
                    Character character = data.m_prefab.GetComponent<Character>();
                    // Only ground creatures driven by MonsterAI qualify, so bosses, flyers and the
                    // excluded factions are dropped.
                    if (character == null || character.m_boss || character.m_flying ||
                        ExcludedFactions.Contains(character.m_faction) ||
                        data.m_prefab.GetComponent<MonsterAI>() == null)
                    {
                        continue;
                    }
                    // Prefers the scene's registered prefab of the same name, so this list holds
                    // the same objects that AddNamedCreatures would find.
                    GameObject prefab = ZNetScene.instance.GetPrefab(data.m_prefab.name) ?? data.m_prefab;
                    if (!result.Contains(prefab))
                    {
                        result.Add(prefab);
                    }
                }
            }
        }

        // True if this spawn also covers a harder biome, so it wouldn't count as a normal guardian for
        // the biome being raided.
        private static bool ReachesHarderBiome(Heightmap.Biome mask, Heightmap.Biome biome)
        {
            // For a biome outside the catalog nothing counts as harder, so such spawns are kept.
            BiomeDef own = Get(biome);
            if (own == null)
            {
                return false;
            }
            foreach (BiomeDef def in All)
            {
                // The ocean and the biome itself are ignored. Each other biome present in the
                // spawn's mask is compared by tier.
                if (def.IsOcean || def.Biome == biome || (mask & def.Biome) == 0)
                {
                    continue;
                }
                // For example, a spawn covering Meadows and BlackForest is rejected for Meadows
                // (tier 2 beats 1) but kept for BlackForest, since Meadows is easier.
                if (def.Tier > own.Tier)
                {
                    return true;
                }
            }
            return false;
        }

        private static IEnumerable<SpawnSystemList> SpawnLists()
        {
            // Tracks lists already yielded, so a list is never handed out twice.
            HashSet<SpawnSystemList> seen = new HashSet<SpawnSystemList>();

            // Prefer the lists actually loaded by the running world's ZoneSystem: they hold the exact
            // rules the game uses for this world.
            ZoneSystem zone = ZoneSystem.instance;
            // The iterator is lazy: it only looks at ZoneSystem when enumeration starts, not when
            // SpawnLists is called.
            SpawnSystem spawner = zone != null && zone.m_zoneCtrlPrefab != null
                ? zone.m_zoneCtrlPrefab.GetComponent<SpawnSystem>()
                : null;
            if (spawner != null && spawner.m_spawnLists != null)
            {
                foreach (SpawnSystemList list in spawner.m_spawnLists)
                {
                    if (list != null && seen.Add(list))
                    {
                        yield return list;
                    }
                }
            }
            if (seen.Count > 0)
            {
                // The running world's loaded lists are the complete answer.
                yield break;
            }

            // Fallback before a world is loaded: every SpawnSystemList in memory.
            foreach (SpawnSystemList list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
            {
                if (list != null && seen.Add(list))
                {
                    yield return list;
                }
            }
        }

        // Finds the chest prefab used for a biome, with a few fallbacks.
        internal static GameObject GetChestPrefab(Heightmap.Biome biome)
        {
            GameObject cached;
            // A stored null, or a destroyed object that Unity compares as null, falls through and
            // is looked up again.
            if (chestCache.TryGetValue(biome, out cached) && cached != null)
            {
                return cached;
            }
            if (ZNetScene.instance == null)
            {
                return null;
            }
            BiomeDef def = Get(biome);
            GameObject found = null;
            if (def != null)
            {
                // The configured names are tried in order. The first prefab with a Container
                // anywhere below it, inactive children included, wins.
                foreach (string name in SplitList(def.ChestPrefabs != null ? def.ChestPrefabs.Value : string.Empty))
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab != null && prefab.GetComponentInChildren<Container>(true) != null)
                    {
                        found = prefab;
                        break;
                    }
                }
                if (found == null)
                {
                    // Auto-detection: the first scene prefab whose lowercased name starts with
                    // "treasurechest", contains one of the biome's chest keywords, and has a
                    // Container. The keywords are lowercase, so "TreasureChest_Swamp" would match
                    // "swamp".
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab == null)
                        {
                            continue;
                        }
                        string pname = prefab.name.ToLowerInvariant();
                        if (!pname.StartsWith("treasurechest"))
                        {
                            continue;
                        }
                        bool keywordMatch = false;
                        foreach (string keyword in def.ChestKeywords)
                        {
                            if (pname.Contains(keyword))
                            {
                                keywordMatch = true;
                                break;
                            }
                        }
                        if (!keywordMatch)
                        {
                            continue;
                        }
                        if (prefab.GetComponentInChildren<Container>(true) != null)
                        {
                            found = prefab;
                            break;
                        }
                    }
                }
            }
            // Last resorts for any biome: the Meadows treasure chest, then the plain wood chest.
            // Whatever is found, even null, is stored in the cache.
            if (found == null)
            {
                found = ZNetScene.instance.GetPrefab("TreasureChest_meadows");
            }
            if (found == null)
            {
                found = ZNetScene.instance.GetPrefab("piece_chest_wood");
            }
            chestCache[biome] = found;
            return found;
        }

        // The biome whose loot this map uses: its own, except the ocean, which uses the land biome of
        // its effective tier (the Meadows if there is none).
        internal static Heightmap.Biome LootBiome(Heightmap.Biome biome)
        {
            BiomeDef def = Get(biome);
            if (def == null || !def.IsOcean)
            {
                return biome;
            }
            // For the ocean, the first land biome in All at the effective tier supplies the loot.
            // With the default catalog every tier from 1 to 8 has a biome, so the Meadows return
            // is only reached if biomes are removed.
            int tier = EffectiveTier(def);
            foreach (BiomeDef other in All)
            {
                if (!other.IsOcean && other.Tier == tier)
                {
                    return other.Biome;
                }
            }
            return Heightmap.Biome.Meadows;
        }

        // The loot table belonging to a biome's chest prefab, used for the "What's in the chests" list.
        internal static DropTable GetChestLootTable(Heightmap.Biome biome)
        {
            // Resolves the loot biome first, so the ocean shows the chest of its current effective
            // tier. A missing prefab or container yields null.
            GameObject prefab = GetChestPrefab(LootBiome(biome));
            Container container = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            return container != null ? container.m_defaultItems : null;
        }
    }
}
