/*
 * The plugin's entry point, which builds the mod's configuration, text and hooks when BepInEx
 * loads it. Awake first finds out whether ConditionalConfigSync is usable, because that decides
 * how Admin binds each gameplay setting: registered with the sync helper, or flagged admin-only
 * for Jotunn to sync from the server. UI and bounty-table entries are bound directly, so they stay
 * local to each client. All entries live in static fields that the rest of the mod reads, which
 * means they are null until Awake has run. After binding, Awake registers English text and console
 * commands, adds the hunt manager component and applies every Harmony patch.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace TreasureMaps
{
    /// <summary>
    /// The dependency attributes make BepInEx load Jotunn first and refuse to load without it. The
    /// other three plugins are loaded first only when they are installed, so the Chainloader checks
    /// in Awake see them.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(JotunnGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(JewelcraftingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TradersExtendedGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class TreasureMapsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid, Name and Version feed the BepInPlugin attribute and ConfigSyncCompat.Initialize.
        /// Guid is also the Harmony instance id.
        /// </summary>
        public const string Guid = "com.drabevex.treasuremaps";
        public const string Name = "Treasure Maps";
        public const string Version = "1.1.1";

        /// <summary>
        /// These ids are matched against Chainloader.PluginInfos keys, so they must equal each
        /// plugin's own BepInPlugin GUID exactly.
        /// </summary>
        internal const string JotunnGuid = "com.jotunn.jotunn";
        internal const string JewelcraftingGuid = "org.bepinex.plugins.jewelcrafting";
        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        internal const string TradersExtendedGuid = "shudnal.TradersExtended";

        /// <summary>
        /// Set at the start of Awake, before any Admin call, because Admin branches on it. Setting
        /// it later would leave earlier entries bound the admin-only way.
        /// </summary>
        internal static bool ConfigSyncAvailable;
        /// <summary>
        /// Bound only when config sync is available and stays null otherwise, so any code reading
        /// it must handle null.
        /// </summary>
        private static ConfigEntry<bool> ConfigLocked;

        /// <summary>
        /// Instance and Log are assigned as the first steps of Awake, so code running after Awake
        /// can use them for the plugin object and its logger.
        /// </summary>
        internal static TreasureMapsPlugin Instance;
        internal static ManualLogSource Log;

        // 1 - General
        internal static ConfigEntry<string> TraderNames = null!;
        /// <summary>
        /// The null! initializers only silence nullable warnings. Every one of these entries is
        /// assigned in Awake (or by BiomeCatalog for its own), and reading one earlier gives null.
        /// </summary>
        internal static ConfigEntry<int> RestockDays = null!;
        internal static ConfigEntry<int> MaxActiveMaps = null!;
        internal static ConfigEntry<float> GuardianPriceMultiplier = null!;
        internal static ConfigEntry<float> FishingPriceMultiplier = null!;
        internal static ConfigEntry<float> MarkerOffset = null!;
        internal static ConfigEntry<Minimap.PinType> PinIcon = null!;
        internal static ConfigEntry<bool> SharedMarkers = null!;
        internal static ConfigEntry<float> SpawnTriggerDistance = null!;

        // 2 - Guardian Hunt
        internal static ConfigEntry<int> GuardianMinStars = null!;
        internal static ConfigEntry<int> GuardianMaxStars = null!;
        internal static ConfigEntry<int> GuardianExtraDropRolls = null!;
        internal static ConfigEntry<float> GuardianAggroRange = null!;
        internal static ConfigEntry<int> GuardianChestLootRolls = null!;
        internal static ConfigEntry<string> GuardianBlacklist = null!;

        // 3 - Treasure Chest
        internal static ConfigEntry<int> ChestExtraLootRolls = null!;

        // 3b - Fishing Treasure
        internal static ConfigEntry<float> FishingRadius = null!;
        internal static ConfigEntry<float> FishingBiteMin = null!;
        internal static ConfigEntry<float> FishingBiteMax = null!;
        internal static ConfigEntry<int> FishingLootRolls = null!;
        internal static ConfigEntry<float> FishingIdolChance = null!;
        internal static ConfigEntry<string> BaitLevels = null!;
        internal static ConfigEntry<float> BaitExtraRollsPerLevel = null!;
        internal static ConfigEntry<float> BaitValueBonusPerLevel = null!;
        internal static ConfigEntry<float> BaitIdolBonusPerLevel = null!;
        internal static ConfigEntry<float> BaitGemTierPerLevel = null!;

        // 3d - Bounties
        internal static ConfigEntry<int> BountyRefreshDays = null!;
        internal static ConfigEntry<int> MaxActiveBounties = null!;
        internal static ConfigEntry<float> BountyDungeonChance = null!;
        internal static ConfigEntry<float> BossHealthMultiplier = null!;
        internal static ConfigEntry<float> BossScale = null!;
        internal static ConfigEntry<int> BossExtraLootRolls = null!;
        internal static ConfigEntry<float> BossIdolChance = null!;

        // 3c - Shipwreck
        internal static ConfigEntry<string> ShipPrefab = null!;
        internal static ConfigEntry<float> ShipwreckHealthPercent = null!;
        internal static ConfigEntry<bool> ShipwreckSalvageable = null!;
        internal static ConfigEntry<int> ShipwreckLootRolls = null!;
        internal static ConfigEntry<int> SerpentCount = null!;
        internal static ConfigEntry<float> ShipwreckMinDepth = null!;

        // 4 - Loot
        internal static ConfigEntry<int> CoinsMin = null!;
        internal static ConfigEntry<int> CoinsMax = null!;
        internal static ConfigEntry<float> CoinsTierMultiplier = null!;
        internal static ConfigEntry<string> Valuables = null!;
        internal static ConfigEntry<float> ValuablesTierMultiplier = null!;

        // 4b - Jewelcrafting
        internal static ConfigEntry<bool> GemsEnabled = null!;
        internal static ConfigEntry<float> GemChance = null!;
        internal static ConfigEntry<int> GemRolls = null!;
        internal static ConfigEntry<float> GemQualitySpread = null!;
        internal static ConfigEntry<string> GemExclusions = null!;

        // 5 - Idols
        internal static ConfigEntry<float> GuardianIdolChance = null!;
        internal static ConfigEntry<float> ChestIdolChance = null!;
        internal static ConfigEntry<string> BattleIdols = null!;
        internal static ConfigEntry<string> ProtectionIdols = null!;
        internal static ConfigEntry<bool> MatchIdolTier = null!;

        // 6 - UI
        internal static ConfigEntry<float> PanelOffsetX = null!;
        internal static ConfigEntry<float> PanelOffsetXTradersExtended = null!;
        /// <summary>
        /// A plain flag, not a config entry. It is computed once in Awake and used to choose
        /// between the two horizontal panel offsets.
        /// </summary>
        internal static bool TradersExtendedLoaded;
        internal static ConfigEntry<float> PanelOffsetY = null!;
        internal static ConfigEntry<float> PanelWidth = null!;
        internal static ConfigEntry<float> PanelHeight = null!;

        // 7 - Bounty Table
        internal static ConfigEntry<bool> BountyTableEnabled = null!;
        internal static ConfigEntry<string> BountyTablePosition = null!;

        /// <summary>
        /// Awake depends on its order of steps. Config sync must be detected before any Admin call,
        /// entries must exist before BiomeCatalog, the commands or the patches can read them, and
        /// PatchAll comes last so no patched method runs against unbound settings.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Both conditions are needed. CompiledIn covers a build without the compat code, and
            // the Chainloader lookup covers a game where ConditionalConfigSync isn't installed.
            ConfigSyncAvailable = ConfigSyncCompat.CompiledIn && Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);

            // When sync is on, the helper is initialized with the plugin identity, and the lock
            // entry is registered before any synced entry is added.
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.Initialize(Guid, Name, Version);
                // The lock entry goes through Config.Bind rather than Admin, so it is never itself
                // registered as an ordinary synced entry.
                ConfigLocked = Config.Bind("1 - General", "Lock Configuration", true, "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
                ConfigSyncCompat.AddLockingConfigEntry(ConfigLocked);
            }

            // A single comma-separated string. Splitting it and matching trader names happens
            // outside this method.
            TraderNames = Admin("1 - General", "TraderNames", "Hildir", "Comma-separated trader prefab names (or $npc tokens) that get the Treasure Maps panel.");
            // Range 1 to 100 keeps the restock period from being zero days. The same guard applies
            // to BountyRefreshDays.
            RestockDays = Admin("1 - General", "RestockDays", 3, "Every this many in-game days, each biome's map stock refills.", new AcceptableValueRange<int>(1, 100));
            MaxActiveMaps = Admin("1 - General", "MaxActiveMaps", 3, "How many unfinished treasure maps a player can hold at once.", new AcceptableValueRange<int>(1, 20));
            GuardianPriceMultiplier = Admin("1 - General", "GuardianPriceMultiplier", 1f, "The Guardian Hunt map costs the biome price times this.", new AcceptableValueRange<float>(0.1f, 10f));
            FishingPriceMultiplier = Admin("1 - General", "FishingPriceMultiplier", 1f, "The Fishing Treasure map costs the biome price times this.", new AcceptableValueRange<float>(0.1f, 10f));
            // 0 puts the marker on the real spot. With the default of 20, the pin can sit up to 20
            // m away.
            MarkerOffset = Admin("1 - General", "MarkerOffset", 20f, "The map marker is placed up to this many meters away from the real spot, so you have to look around a little.", new AcceptableValueRange<float>(0f, 100f));
            // An enum entry, so the config file only accepts Minimap.PinType member names.
            PinIcon = Admin("1 - General", "PinIcon", Minimap.PinType.Hildir1, "Map icon used for treasure markers.");
            SharedMarkers = Admin("1 - General", "SharedMarkers", true, "When someone buys a treasure map or accepts a bounty, its marker shows on every player's map, not just for the players on the hunt.");
            // Bounded 15 to 150 m, so a player always has to come at least 15 m from the real spot
            // before the guardian or chest appears.
            SpawnTriggerDistance = Admin("1 - General", "SpawnTriggerDistance", 50f, "The guardian or chest appears when you get this close to the real treasure spot.", new AcceptableValueRange<float>(15f, 150f));

            // MinStars and MaxStars each accept only 0 to 2 and are bounded independently of each
            // other.
            GuardianMinStars = Admin("2 - Guardian", "MinStars", 1, "Fewest stars a guardian can have.", new AcceptableValueRange<int>(0, 2));
            GuardianMaxStars = Admin("2 - Guardian", "MaxStars", 2, "Most stars a guardian can have.", new AcceptableValueRange<int>(0, 2));
            // 0 turns the custom aggro off. With the default 25 m, the give-up distance the
            // description gives is 2.5 × 25 = 62.5 m.
            GuardianAggroRange = Admin("2 - Guardian", "AggroRange", 25f, "Guardians (and the derelict karve's sea serpents) wake up and go after any player within this many meters, even one they can't see or hear. They give up once everyone is 2.5 times this far away. 0 = use the normal Valheim AI.", new AcceptableValueRange<float>(0f, 100f));
            GuardianExtraDropRolls = Admin("2 - Guardian", "ExtraDropRolls", 2, "Extra times the guardian's own drop table is rolled on death, on top of its normal drops.", new AcceptableValueRange<int>(0, 10));
            GuardianChestLootRolls = Admin("2 - Guardian", "BiomeChestLootRolls", 1, "Times the biome's treasure chest loot table is also rolled into the guardian's drops.", new AcceptableValueRange<int>(0, 10));
            // A comma-separated list of prefab names. The description limits it to the case where
            // guardians are auto-detected from biome spawns.
            GuardianBlacklist = Admin("2 - Guardian", "Blacklist", "Leech,Leech_cave,Serpent,Bat,Deathsquito,Hen,Chicken,Deer,Hare,Blob,BlobElite,BlobTar,Ghost,Tick,Hatchling,Gjall,Volture,BlobLava,DvergerMage,Dverger,DvergerMageFire,DvergerMageIce,DvergerMageSupport,Lox_Calf,Wolf_cub", "Creature prefabs never picked as guardians when the guardian list is auto-detected from the biome's spawns.");

            ChestExtraLootRolls = Admin("3 - Chest", "ExtraLootRolls", 1, "Extra times the biome's treasure chest loot table is rolled into the chest, on top of the normal roll.", new AcceptableValueRange<int>(0, 10));

            // The float must land within this radius of the marker. The range 5 to 100 m stops it
            // from being zero.
            FishingRadius = Admin("3b - Fishing", "FishingRadius", 20f, "Your fishing float has to land within this many meters of a Fishing Treasure marker.", new AcceptableValueRange<float>(5f, 100f));
            // The minimum and maximum bite delays share one 0 to 120 s range and are bounded
            // separately.
            FishingBiteMin = Admin("3b - Fishing", "BiteDelayMin", 4f, "Fewest seconds the float has to sit in the treasure area before the treasure bites.", new AcceptableValueRange<float>(0f, 120f));
            FishingBiteMax = Admin("3b - Fishing", "BiteDelayMax", 12f, "Most seconds the float has to sit in the treasure area before the treasure bites.", new AcceptableValueRange<float>(0f, 120f));
            FishingLootRolls = Admin("3b - Fishing", "LootRolls", 2, "Times the biome's treasure chest loot table is rolled for a fished-up treasure.", new AcceptableValueRange<int>(0, 10));
            FishingIdolChance = Admin("3b - Fishing", "IdolChance", 5f, "Percent chance a fished-up treasure also holds a Battle or Protection Idol.", new AcceptableValueRange<float>(0f, 100f));
            // The format is BaitPrefab:Level pairs, separated by commas. By the description, bait
            // not in the list counts as level 0, so plain FishingBait and unknown bait give no
            // bonus.
            BaitLevels = Admin("3b - Fishing", "BaitLevels", "FishingBait:0,FishingBaitForest:1,FishingBaitSwamp:2,FishingBaitCave:3,FishingBaitPlains:4,FishingBaitOcean:4,FishingBaitMistlands:5,FishingBaitAshlands:6,FishingBaitDeepNorth:7",
                "How good each bait is for fishing up treasure, as BaitPrefab:Level. Better bait gives a richer haul and is used up when the treasure is landed. Unlisted bait counts as level 0.");
            // The per-level fields below scale with the bait level from BaitLevels. For example,
            // FishingBaitPlains at level 4 gives 4 × 0.5 = 2 extra rolls with the defaults, and a
            // fractional product gives a chance of one more roll.
            BaitExtraRollsPerLevel = Admin("3b - Fishing", "BaitExtraLootRollsPerLevel", 0.5f, "Extra loot table rolls per bait level (fractions give a chance of one more roll).", new AcceptableValueRange<float>(0f, 5f));
            // With the default of 15, level 4 bait means 4 × 15 = 60 percent more coins and
            // valuables.
            BaitValueBonusPerLevel = Admin("3b - Fishing", "BaitCoinsAndValuablesPercentPerLevel", 15f, "Percent more coins and valuables per bait level.", new AcceptableValueRange<float>(0f, 200f));
            // These are percentage points added to FishingIdolChance. With defaults, level 4 bait
            // gives 5 + 4 × 1 = 9 percent.
            BaitIdolBonusPerLevel = Admin("3b - Fishing", "BaitIdolChancePerLevel", 1f, "Percentage points added to the idol chance per bait level.", new AcceptableValueRange<float>(0f, 50f));
            BaitGemTierPerLevel = Admin("3b - Fishing", "BaitGemQualityPerLevel", 0.5f, "How far each bait level shifts Jewelcrafting gem odds toward better gems, in biome tiers.", new AcceptableValueRange<float>(0f, 3f));

            BountyRefreshDays = Admin("3d - Bounties", "BountyRefreshDays", 5, "Every this many in-game days, the Bounties board refreshes with a new bounty for each biome.", new AcceptableValueRange<int>(1, 100));
            MaxActiveBounties = Admin("3d - Bounties", "MaxActiveBounties", 3, "How many unfinished bounties a player can have at once (separate from treasure maps).", new AcceptableValueRange<int>(1, 20));
            // This is a percentage from 0 to 100. The description applies it only to biomes that
            // have DungeonLocations.
            BountyDungeonChance = Admin("3d - Bounties", "BountyDungeonChance", 70f, "Percent chance a bounty leads inside one of the biome's dungeons (for biomes with DungeonLocations). Otherwise the target roams outdoors.", new AcceptableValueRange<float>(0f, 100f));
            // The health multiplier starts at 1, so a bounty target is never weaker than normal.
            // BossScale likewise never shrinks it.
            BossHealthMultiplier = Admin("3d - Bounties", "BossHealthMultiplier", 5f, "The bounty target has this many times its normal health (on top of being 2 stars).", new AcceptableValueRange<float>(1f, 50f));
            BossScale = Admin("3d - Bounties", "BossScale", 1.25f, "Size of the bounty target compared to the normal creature.", new AcceptableValueRange<float>(1f, 3f));
            BossExtraLootRolls = Admin("3d - Bounties", "BossExtraLootRolls", 2, "Extra rolls of the biome's treasure chest loot table the bounty target drops, on top of the usual guardian loot.", new AcceptableValueRange<int>(0, 10));
            BossIdolChance = Admin("3d - Bounties", "BossIdolChance", 15f, "Percent chance the bounty target drops a Battle or Protection Idol.", new AcceptableValueRange<float>(0f, 100f));

            ShipPrefab = Admin("3c - Shipwreck", "ShipPrefab", "Karve", "Ship prefab used for the derelict.");
            ShipwreckHealthPercent = Admin("3c - Shipwreck", "WreckHealthPercent", 35f, "The derelict spawns damaged, with this percent of its health.", new AcceptableValueRange<float>(1f, 100f));
            ShipwreckSalvageable = Admin("3c - Shipwreck", "Salvageable", true, "If on, the emptied derelict stays behind as a (damaged) ship you can repair and sail. If off, it sinks once its hold is emptied.");
            // The minimum of 1 means the derelict's hold always gets at least one Ocean roll.
            ShipwreckLootRolls = Admin("3c - Shipwreck", "LootRolls", 2, "Times the Ocean loot table is rolled into the derelict's hold.", new AcceptableValueRange<int>(1, 10));
            SerpentCount = Admin("3c - Shipwreck", "SerpentCount", 1, "Sea serpents guarding the derelict.", new AcceptableValueRange<int>(0, 5));
            // Placement looks for water at least this deep. The description puts that out where
            // serpents live.
            ShipwreckMinDepth = Admin("3c - Shipwreck", "MinWaterDepth", 12f, "The derelict is placed where the sea is at least this deep, out where serpents live.", new AcceptableValueRange<float>(2f, 100f));

            // CoinsMin and CoinsMax are raw amounts before biome scaling. Each is bounded 0 to
            // 5000, with no ordering enforced between the two.
            CoinsMin = Admin("4 - Loot", "CoinsMin", 40, "Fewest coins in a reward before biome scaling.", new AcceptableValueRange<int>(0, 5000));
            CoinsMax = Admin("4 - Loot", "CoinsMax", 90, "Most coins in a reward before biome scaling.", new AcceptableValueRange<int>(0, 5000));
            // The biome factor is 1 + multiplier × (tier − 1). With the default 0.75, Deep North
            // (tier 8) gives 1 + 0.75 × 7 = 6.25, so CoinsMax 90 becomes 562.5. Meadows (tier 1)
            // always stays at ×1.
            CoinsTierMultiplier = Admin("4 - Loot", "CoinsBiomeScaling", 0.75f, "Coins are multiplied by 1 + this x (biome tier - 1). Meadows is tier 1, Deep North tier 8.", new AcceptableValueRange<float>(0f, 10f));
            // The format is Prefab:Min:Max entries, separated by commas. A minimum of 0, as for
            // Ruby, means that valuable can be absent from a reward.
            Valuables = Admin("4 - Loot", "Valuables", "Amber:1:3,AmberPearl:0:2,Ruby:0:2,SilverNecklace:0:1", "Valuables added to every reward, as Prefab:Min:Max entries.");
            // With the default 0.5, Swamp (tier 3) multiplies valuable amounts by 1 + 0.5 × 2 = 2.
            ValuablesTierMultiplier = Admin("4 - Loot", "ValuablesBiomeScaling", 0.5f, "Valuable amounts are multiplied by 1 + this x (biome tier - 1).", new AcceptableValueRange<float>(0f, 10f));

            GemsEnabled = Admin("4b - Jewelcrafting", "Enabled", true, "If Jewelcrafting is installed, treasure rewards can include its gems. Does nothing without Jewelcrafting.");
            // GemChance is a percentage. GemRolls is at least 1, so a reward that includes gems
            // always rolls one or more.
            GemChance = Admin("4b - Jewelcrafting", "GemChance", 60f, "Percent chance a treasure reward (chest, guardian or fishing) includes Jewelcrafting gems.", new AcceptableValueRange<float>(0f, 100f));
            GemRolls = Admin("4b - Jewelcrafting", "GemRolls", 2, "How many gems are rolled when a reward includes gems.", new AcceptableValueRange<int>(1, 10));
            // A positive spread from 0.2 to 5. Smaller values keep gem quality close to the
            // biome's centre tier.
            GemQualitySpread = Admin("4b - Jewelcrafting", "QualitySpread", 0.9f, "How much gem quality varies around the biome's usual quality (Shattered, Uncut, Simple, Advanced, Perfect). Meadows centers on Shattered, Deep North on Perfect. Lower = stricter, higher = more surprises.", new AcceptableValueRange<float>(0.2f, 5f));
            // An empty string means no gems are excluded.
            GemExclusions = Admin("4b - Jewelcrafting", "ExcludedGems", "", "Comma-separated gem prefabs that never drop from treasures, e.g. Perfect_Black_Socket.");
            // Both entries share one handler that empties GemCatalog whenever either value
            // changes. This discards any catalog built from the old spread or exclusions instead
            // of keeping stale results.
            void dropGemCatalog(object s, EventArgs e) { GemCatalog.Clear(); }
            GemQualitySpread.SettingChanged += dropGemCatalog;
            GemExclusions.SettingChanged += dropGemCatalog;

            GuardianIdolChance = Admin("5 - Idols", "GuardianIdolChance", 5f, "Percent chance a guardian also drops a Battle or Protection Idol.", new AcceptableValueRange<float>(0f, 100f));
            ChestIdolChance = Admin("5 - Idols", "ChestIdolChance", 5f, "Percent chance a treasure chest also contains a Battle or Protection Idol.", new AcceptableValueRange<float>(0f, 100f));
            // Leaving either idol list empty switches to automatic detection, as the descriptions
            // state.
            BattleIdols = Admin("5 - Idols", "BattleIdolPrefabs", "", "Comma-separated Battle Idol prefab names. Leave empty to detect them automatically from the Forge of Potential upgrade recipes.");
            ProtectionIdols = Admin("5 - Idols", "ProtectionIdolPrefabs", "", "Comma-separated Protection Idol prefab names. Leave empty to detect them automatically from the Forge of Potential upgrade recipes.");
            // When on, the idol tier follows the map's biome. When off, any idol can drop.
            MatchIdolTier = Admin("5 - Idols", "MatchBiomeTier", true, "Pick the idol tier that matches the map's biome (Wooden for Meadows, Bronze for Black Forest, and so on). If off, any idol can drop.");

            // The UI entries use Config.Bind rather than Admin, so they are neither synced nor
            // admin-only. Each player keeps their own layout.
            PanelOffsetX = Config.Bind("6 - UI", "PanelNudgeX", 20f, "Horizontal nudge for the Treasure Maps panel, measured from the right edge of Hildir's store panel. Used when Traders Extended isn't installed.");
            PanelOffsetXTradersExtended = Config.Bind("6 - UI", "PanelNudgeXTradersExtended", 380f, "Horizontal nudge for the Treasure Maps panel when Traders Extended is installed, so it clears Traders Extended's own panel.");
            // The soft dependency on Traders Extended makes this lookup reliable. When the plugin
            // is installed it has already loaded, so this flag chooses PanelNudgeXTradersExtended
            // over PanelNudgeX.
            TradersExtendedLoaded = Chainloader.PluginInfos.ContainsKey(TradersExtendedGuid);
            PanelOffsetY = Config.Bind("6 - UI", "PanelNudgeY", 0f, "Extra vertical nudge for the Treasure Maps panel. It lines up with the top of Hildir's store by default.");
            PanelWidth = Config.Bind("6 - UI", "Width", 500f, "Width of the Treasure Maps and Bounties panels.");
            // Height 0 is a special value meaning auto height. Any other value is used as the
            // panel height.
            PanelHeight = Config.Bind("6 - UI", "Height", 0f, "Height of the Treasure Maps and Bounties panels. 0 = tall enough to show every bounty without scrolling (as far as the screen allows).");

            BountyTableEnabled = Config.Bind("7 - Bounty Table", "Enabled", true, "Put a Bounty Table at Hildir's camp, under the lantern to the left of the firepit. Using it opens the Bounties panel.");
            // An empty string places the table under the lantern. Otherwise the text is read as
            // x,y,z offsets from the camp centre, and by the description a change only applies the
            // next time the camp loads.
            BountyTablePosition = Config.Bind("7 - Bounty Table", "Position", "", "Where the Bounty Table stands in Hildir's camp, as x,y,z in meters relative to the camp's center. Empty = under the lantern to the left of the firepit. Takes effect the next time the camp loads.");

            // Runs after the fixed entries are bound and receives the plugin instance, so the
            // catalog's own bindings use this plugin's Config.
            BiomeCatalog.BindConfig(this);

            // Text is registered before the commands and patches, so UI built later can resolve
            // the tm_ keys.
            AddLocalization();
            CommandManager.Instance.AddConsoleCommand(new ListMapsCommand());
            CommandManager.Instance.AddConsoleCommand(new JoinMapCommand());
            CommandManager.Instance.AddConsoleCommand(new LeaveMapCommand());
            CommandManager.Instance.AddConsoleCommand(new ClearHuntsCommand());
            CommandManager.Instance.AddConsoleCommand(new RestockCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveMapCommand());
            // Initialized before the manager component is added and before Harmony patches are
            // applied.
            BountyTableSpot.Init();
            // The manager is attached to the plugin's own GameObject, so it lives as long as the
            // plugin object does.
            gameObject.AddComponent<TreasureHuntManager>();
            // PatchAll applies every Harmony patch class in this assembly under the Guid id. It
            // runs last so patched methods find all settings already bound.
            new Harmony(Guid).PatchAll();
        }

        /// <summary>
        /// Binds a config entry that's linked to the other players when Config Sync is installed, and an
        /// admin-only entry otherwise.
        /// </summary>
        internal ConfigEntry<T> Admin<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // With sync available, the entry gets no admin-only flag. The sync helper takes over
            // sharing it and honouring the lock entry instead of Jotunn's admin-only sync.
            if (ConfigSyncAvailable)
            {
                ConfigEntry<T> entry = Config.Bind(section, key, value, new ConfigDescription(description, range));
                ConfigSyncCompat.AddConfigEntry(entry);
                return entry;
            }

            // Without config sync, the IsAdminOnly attribute lets Jotunn send the server's value
            // to clients and block non-admin edits. A null range means the entry has no value
            // limits.
            return Config.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Keys are registered without the leading dollar sign that game text uses to refer to
        /// them. Markers such as $1, $2 and $3 inside the strings are positional slots for
        /// arguments supplied where each text is used.
        /// </summary>
        private static void AddLocalization()
        {
            // Only an English table is built, so every language falls back to these strings. Keys
            // must stay unique, because a repeated key in a collection initializer makes
            // Dictionary.Add throw at startup.
            var translations = new Dictionary<string, string>
            {
                { "tm_panel_title", Name },
                { "tm_panel_subtitle", "Dig up a chest, hunt a guardian, or fish up a sunken hoard." },
                { "tm_type_fishing", "Fishing Treasure" },
                { "tm_type_shipwreck", "Derelict Karve" },

                { "tm_pin_shipwreck", "Derelict karve ($1)" },
                { "tm_biome_ocean", "Ocean" },
                { "tm_tip_shipwreck", "A derelict karve drifts far out at sea, guarded by a sea serpent." },
                { "tm_msg_bought_shipwreck", "A derelict karve on the $1 has been marked on your map." },

                { "tm_pin_fishing", "Fishing spot ($1)" },
                { "tm_tip_fishing", "Something valuable was lost in the water near the $1." },
                { "tm_tip_fish_how", "Wait for a heavy bite, then reel it all the way in." },
                { "tm_msg_bought_fishing", "A fishing spot near the $1 has been marked on your map." },
                { "tm_msg_fish_bite", "Something heavy is on the line! Reel it in!" },
                { "tm_msg_fish_caught", "You fished up a sunken treasure!" },
                { "tm_msg_fish_bait", "The $1 drew up a richer haul!" },
                { "tm_tip_bait", "Better bait makes a richer haul. It's used up when the treasure is landed." },
                { "tm_msg_fish_lost", "The treasure slipped off the hook... Cast again!" },
                { "tm_type_chest", "Treasure Chest" },
                { "tm_type_guardian", "Guardian Hunt" },
                { "tm_tip_chest", "A treasure chest is hidden somewhere in the $1." },
                { "tm_tip_guardian", "A $1 star guardian of the $2 defends a hoard." },
                { "tm_restock", "Next restock in $1 days" },
                { "tm_restock_hours", "Next restock in $1 hours" },
                { "tm_restock_hour", "Next restock in 1 hour" },
                { "tm_restock_soon", "Restocking any moment now..." },
                { "tm_stock", "In stock: $1/$2" },
                { "tm_soldout", "Sold out" },
                { "tm_buy", "Buy" },
                { "tm_active_header", "Hunts (your maps: $1/$2)" },
                { "tm_active_none", "No treasure hunts yet." },
                { "tm_active_owner", "($1's map)" },
                { "tm_addmap", "Add to Map" },
                { "tm_abandon", "Abandon" },
                { "tm_abandon_confirm", "Sure?" },
                { "tm_tip_addmap", "Add to Map puts its marker back on your map." },
                { "tm_tip_onmap", "Its marker is on your map. Right-click the marker on the map to remove it." },
                { "tm_active_entry", "$1 $2" },
                { "tm_active_found", "$1 $2 - found, claim it!" },
                { "tm_pin", "Treasure ($1)" },
                { "tm_pin_guardian", "Guardian ($1)" },
                { "tm_msg_bought", "A spot in the $1 has been marked on your map." },
                { "tm_msg_noguardian", "No guardians roam the $1." },
                { "tm_msg_noloc", "No treasure spot could be found in the $1 right now." },
                { "tm_msg_max", "You already carry $1 treasure maps. Finish one first." },
                { "tm_msg_poor", "You don't have enough coins." },
                { "tm_msg_soldout", "That map is sold out. New maps arrive in a few days." },
                { "tm_msg_locked", "That map isn't available yet." },
                { "tm_locked_hint", "Return Hildir's lost chests to unlock more treasure maps ($1/$2 returned)." },
                { "tm_bounty_table", "Bounty Table" },
                { "tm_bounty_table_use", "View bounties" },
                { "tm_msg_complete", "Treasure map complete!" },
                { "tm_msg_gone", "Someone already claimed this treasure." },

                { "tm_guardian_prefix", "Guardian" },
                { "tm_boss_prefix", "Bounty" },
                { "tm_type_bounty", "Bounty" },
                { "tm_bounty_title", "Bounties" },
                { "tm_bounty_subtitle", "Contracts available" },
                { "tm_bounty_refresh", "New bounties in $1 days" },
                { "tm_bounty_refresh_hours", "New bounties in $1 hours" },
                { "tm_bounty_refresh_hour", "New bounties in 1 hour" },
                { "tm_bounty_soon", "New bounties any moment now..." },
                { "tm_bounty_taken", "Taken" },
                { "tm_bounty_yours", "Your bounty" },
                { "tm_bounty_hiding", "Your target is hiding" },
                { "tm_bounty_ready", "Killed - ready to turn in" },
                { "tm_turnin", "Turn In" },
                { "tm_bounty_inprogress", "In Progress" },
                { "tm_bounty_completed", "Completed" },
                { "tm_active_killed", "$1 $2 - killed, turn in at the Bounty Table" },
                { "tm_msg_bounty_killed", "Bounty killed! Return to the Bounty Table at Hildir's camp to claim your reward." },
                { "tm_msg_turnin", "Bounty claimed: $1 coins." },
                { "tm_msg_turnin_none", "There's no bounty to turn in." },
                { "tm_msg_turnin_other", "$1 turned in the $2 bounty." },
                { "tm_msg_started_bounty", "$1 accepted the $2 bounty!" },
                { "tm_msg_started_map", "$1 bought a $2 $3 map!" },
                { "tm_msg_marked", "It's marked on your map." },
                { "tm_someone", "Someone" },
                { "tm_accept", "Accept" },
                { "tm_msg_bounty_taken", "That bounty has already been taken. New bounties are posted every few days." },
                { "tm_msg_bounty_max", "You already have $1 active bounties. Finish one first." },
                { "tm_pin_bounty", "Bounty ($1)" },
                { "tm_pin_other", "$1 - $2's" },
                { "tm_msg_bought_bounty", "Bounty accepted, your map is marked" },
                { "tm_msg_bought_bounty_outdoor", "Bounty accepted, your map is marked" },
                { "tm_tip_bounty", "Hunt down this dangerous creature." },
                { "tm_active_dungeon", "$1 $2 (dungeon)" },

                { "tm_codex_topic", "Treasure and Bounties" },

                { "tm_codex_stats", "Record" },
                { "tm_codex_chests", "Treasure chests opened" },
                { "tm_codex_guardians", "Guardians killed" },
                { "tm_codex_fishing", "Fishing treasures caught" },
                { "tm_codex_shipwrecks", "Shipwrecks plundered" },
                { "tm_codex_bounties", "Bounties turned in" },

                { "tm_codex_maps", "Active Treasure Maps" },
                { "tm_codex_active_bounties", "Active Bounties" },
                { "tm_codex_none_maps", "No active treasure maps. Hildir sells them." },
                { "tm_codex_none_bounties", "No active bounties. Check the Bounty Table at Hildir's camp." },
                { "tm_codex_searching", "searching" },
                { "tm_codex_found", "found, claim it" },
                { "tm_codex_dungeon", "inside a dungeon" },
                { "tm_codex_killed", "killed, turn in at the Bounty Table" },
                { "tm_codex_owner", "$1's map" },

                { "tm_biome_meadows", "Meadows" },
                { "tm_biome_blackforest", "Black Forest" },
                { "tm_biome_swamp", "Swamp" },
                { "tm_biome_mountain", "Mountains" },
                { "tm_biome_plains", "Plains" },
                { "tm_biome_mistlands", "Mistlands" },
                { "tm_biome_ashlands", "Ashlands" },
                { "tm_biome_deepnorth", "Deep North" }
            };

            // A local variable is needed because AddTranslation takes the language by reference.
            string lang = "English";
            // Returns the Jotunn localization object for this mod. The English table is added to
            // it in one call.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation(ref lang, translations);
        }
    }
}
