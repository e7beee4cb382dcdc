/*
 * Sets up the mod when BepInEx loads it. Awake binds the mod's settings into the static
 * ConfigEntry fields that the rest of the mod reads. Gameplay settings go through Admin, so they
 * are synced or admin-only, while the 6 and 7 UI and table settings are plain per-player entries.
 * Awake runs in a fixed order: the plugin instance and logger come first, the config sync check
 * comes before the first Admin call, localization reads settings and the biome catalog only after
 * they are bound, and Harmony patching comes last. A few settings have change handlers that clear
 * what other classes have built. AddLocalization builds the English strings, adds a Dungeon Key
 * name for each non-ocean biome, and hands them to Jotunn.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TreasureMaps;

/// <summary>
/// The plugin attributes reuse the constants declared below. Jotunn is a hard dependency, so
/// BepInEx refuses to load this plugin without it. The soft dependencies only make BepInEx load
/// those plugins first when they are present, which is what lets Awake find them in
/// Chainloader.PluginInfos. Jatify UI is named by a literal string, and Dvergr Redux by its compat
/// class's constant. NetworkCompatibility makes Jotunn require the mod on every peer, with matching
/// major and minor versions.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(JotunnGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(JewelcraftingGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(TradersExtendedGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("jatify.ui", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(DvergrReduxCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
public class TreasureMapsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Each setting with a range has a Default, Min and Max triple here, and Awake turns the triple
    /// into an AcceptableValueRange. BepInEx clamps a value outside the range, whether read from
    /// the file or set later, to the nearest bound. For example, RestockDays = 0 in the file
    /// becomes 1, and 250 becomes 100.
    /// </summary>
    private const int DefaultRestockDays = 3, MinRestockDays = 1, MaxRestockDays = 100;
    private const int DefaultMaxActiveMaps = 3, MinMaxActiveMaps = 1, MaxMaxActiveMaps = 20;
    /// <summary>
    /// Percent settings use 0 to 100 as plain percentages, not 0 to 1 fractions. OtherBiomeChance
    /// at 25 means one loot roll in four, on average, comes from another unlocked biome.
    /// </summary>
    private const float DefaultOtherBiomeChance = 25f, MinOtherBiomeChance = 0f, MaxOtherBiomeChance = 100f;
    private const float DefaultTreasureValuePriceMultiplier = 1f, MinTreasureValuePriceMultiplier = 0.1f, MaxTreasureValuePriceMultiplier = 5f;
    private const float DefaultRestockPriceVariation = 10f, MinRestockPriceVariation = 0f, MaxRestockPriceVariation = 50f;
    /// <summary>
    /// SerpentMinStars stops at 2, like the guardian star limits below.
    /// </summary>
    private const int DefaultSerpentMinStars = 1, MinSerpentMinStars = 0, MaxSerpentMinStars = 2;
    private const float DefaultAutoPriceMultiplier = 0.85f, MinAutoPriceMultiplier = 0.1f, MaxAutoPriceMultiplier = 5f;
    private const int DefaultMinimumMapPrice = 50, MinMinimumMapPrice = 0, MaxMinimumMapPrice = 100000;
    private const float DefaultGuardianPriceMultiplier = 1f, MinGuardianPriceMultiplier = 0.1f, MaxGuardianPriceMultiplier = 10f;
    private const float DefaultFishingPriceMultiplier = 1f, MinFishingPriceMultiplier = 0.1f, MaxFishingPriceMultiplier = 10f;
    private const float DefaultMarkerOffset = 20f, MinMarkerOffset = 0f, MaxMarkerOffset = 100f;
    /// <summary>
    /// The spawn trigger distance has a floor of 15 m rather than 0, so a guardian or chest can't
    /// be set to appear only when a player stands right on the spot.
    /// </summary>
    private const float DefaultSpawnTriggerDistance = 50f, MinSpawnTriggerDistance = 15f, MaxSpawnTriggerDistance = 150f;
    private const float DefaultHealthPerBossPercentage = 10f, MinHealthPerBossPercentage = 0f, MaxHealthPerBossPercentage = 500f;
    /// <summary>
    /// Each range is checked on its own. The pairs MinStars/MaxStars, BiteDelayMin/Max,
    /// CoinsMin/CoinsMax, MetalMin/MetalMax and SizeMin/SizeMax are not compared with each other
    /// anywhere in this code.
    /// </summary>
    private const int DefaultMinStars = 1, MinMinStars = 0, MaxMinStars = 2;
    private const int DefaultMaxStars = 2, MinMaxStars = 0, MaxMaxStars = 2;
    private const float DefaultAggroRange = 25f, MinAggroRange = 0f, MaxAggroRange = 100f;
    private const int DefaultExtraDropRolls = 2, MinExtraDropRolls = 0, MaxExtraDropRolls = 10;
    private const int DefaultBiomeChestLootRolls = 1, MinBiomeChestLootRolls = 0, MaxBiomeChestLootRolls = 10;
    private const float DefaultChestValueBonus = 25f, MinChestValueBonus = 0f, MaxChestValueBonus = 500f;
    private const int DefaultExtraLootRolls = 1, MinExtraLootRolls = 0, MaxExtraLootRolls = 10;
    private const float DefaultFishingRadius = 20f, MinFishingRadius = 5f, MaxFishingRadius = 100f;
    private const float DefaultBiteDelayMin = 4f, MinBiteDelayMin = 0f, MaxBiteDelayMin = 120f;
    private const float DefaultBiteDelayMax = 12f, MinBiteDelayMax = 0f, MaxBiteDelayMax = 120f;
    private const int DefaultLootRolls = 2, MinLootRolls = 0, MaxLootRolls = 10;
    private const float DefaultIdolChance = 5f, MinIdolChance = 0f, MaxIdolChance = 100f;
    private const float DefaultBaitExtraLootRollsPerLevel = 0.5f, MinBaitExtraLootRollsPerLevel = 0f, MaxBaitExtraLootRollsPerLevel = 5f;
    private const float DefaultBaitCoinsAndValuablesPercentPerLevel = 15f, MinBaitCoinsAndValuablesPercentPerLevel = 0f, MaxBaitCoinsAndValuablesPercentPerLevel = 200f;
    private const float DefaultBaitIdolChancePerLevel = 1f, MinBaitIdolChancePerLevel = 0f, MaxBaitIdolChancePerLevel = 50f;
    private const float DefaultBaitGemQualityPerLevel = 0.5f, MinBaitGemQualityPerLevel = 0f, MaxBaitGemQualityPerLevel = 3f;
    private const int DefaultBountyRefreshDays = 5, MinBountyRefreshDays = 1, MaxBountyRefreshDays = 100;
    private const int DefaultMaxActiveBounties = 3, MinMaxActiveBounties = 1, MaxMaxActiveBounties = 20;
    private const float DefaultBountyDungeonChance = 70f, MinBountyDungeonChance = 0f, MaxBountyDungeonChance = 100f;
    private const float DefaultBossHealthMultiplier = 5f, MinBossHealthMultiplier = 1f, MaxBossHealthMultiplier = 50f;
    private const float DefaultBossScale = 1.25f, MinBossScale = 1f, MaxBossScale = 3f;
    private const float DefaultMaxCreatureScale = 1.6f, MinMaxCreatureScale = 1f, MaxMaxCreatureScale = 3f;
    private const int DefaultBossExtraLootRolls = 2, MinBossExtraLootRolls = 0, MaxBossExtraLootRolls = 10;
    private const float DefaultBossIdolChance = 15f, MinBossIdolChance = 0f, MaxBossIdolChance = 100f;
    private const float DefaultWreckHealthPercent = 35f, MinWreckHealthPercent = 1f, MaxWreckHealthPercent = 100f;
    /// <summary>
    /// The derelict's loot rolls have no triple of their own. Only this minimum of 1 is separate;
    /// the default and maximum are the fishing DefaultLootRolls and MaxLootRolls, as the
    /// ShipwreckLootRolls binding shows.
    /// </summary>
    private const int MinShipwreckLootRolls = 1;
    private const int DefaultSerpentCount = 1, MinSerpentCount = 0, MaxSerpentCount = 5;
    private const float DefaultMinWaterDepth = 12f, MinMinWaterDepth = 2f, MaxMinWaterDepth = 100f;
    private const int DefaultCoinsMin = 40, MinCoinsMin = 0, MaxCoinsMin = 5000;
    private const int DefaultCoinsMax = 90, MinCoinsMax = 0, MaxCoinsMax = 5000;
    private const float DefaultCoinsBiomeScaling = 0.75f, MinCoinsBiomeScaling = 0f, MaxCoinsBiomeScaling = 10f;
    private const float DefaultValuablesBiomeScaling = 0.5f, MinValuablesBiomeScaling = 0f, MaxValuablesBiomeScaling = 10f;
    private const float DefaultMetalChance = 50f, MinMetalChance = 0f, MaxMetalChance = 100f;
    private const int DefaultMetalMin = 2, MinMetalMin = 1, MaxMetalMin = 100;
    private const int DefaultMetalMax = 5, MinMetalMax = 1, MaxMetalMax = 100;
    private const float DefaultGemChance = 60f, MinGemChance = 0f, MaxGemChance = 100f;
    private const int DefaultGemRolls = 2, MinGemRolls = 1, MaxGemRolls = 10;
    private const float DefaultQualitySpread = 0.9f, MinQualitySpread = 0.2f, MaxQualitySpread = 5f;
    private const float DefaultGuardianIdolChance = 5f, MinGuardianIdolChance = 0f, MaxGuardianIdolChance = 100f;
    private const float DefaultChestIdolChance = 5f, MinChestIdolChance = 0f, MaxChestIdolChance = 100f;
    /// <summary>
    /// These dungeon key price and size values are in coins and room-count multiples. With the
    /// defaults, the price rule in the PricePerBiomeTier description gives a Swamp key, tier 3, 500
    /// + 3 × 100 = 800 coins. A tier 2 key at the default 1.25 price multiplier would then cost
    /// 1000.
    /// </summary>
    private const int DefaultBasePrice = 500, MinBasePrice = 0, MaxBasePrice = 100000;
    private const int DefaultPricePerBiomeTier = 100, MinPricePerBiomeTier = 0, MaxPricePerBiomeTier = 100000;
    private const int DefaultSizeMin = 2, MinSizeMin = 1, MaxSizeMin = 5;
    private const int DefaultSizeMax = 3, MinSizeMax = 1, MaxSizeMax = 5;
    private const int DefaultKeyStock = 1, MinKeyStock = 1, MaxKeyStock = 50;
    private const int DefaultKeyRestockDays = 1, MinKeyRestockDays = 1, MaxKeyRestockDays = 100;
    /// <summary>
    /// Party range may be 0. In that case only players standing exactly at the key user's spot
    /// count as nearby.
    /// </summary>
    private const float DefaultPartyRange = 6f, MinPartyRange = 0f, MaxPartyRange = 50f;
    private const float DefaultFallOutDistance = 300f, MinFallOutDistance = 50f, MaxFallOutDistance = 2000f;
    private const float DefaultExitDoorScale = 1.5f, MinExitDoorScale = 0.5f, MaxExitDoorScale = 5f;
    private const int DefaultExitWallsPerSide = 2, MinExitWallsPerSide = 0, MaxExitWallsPerSide = 6;
    /// <summary>
    /// The UI values below have defaults only and are bound with Config.Bind and no range, so any
    /// float, negative included, is kept as written.
    /// </summary>
    private const float DefaultPanelNudgeX = 90f;
    /// <summary>
    /// There are three horizontal nudges, one for each store window: vanilla, Jatify UI and Traders
    /// Extended. Each store window has its own default.
    /// </summary>
    private const float DefaultPanelNudgeXJatify = 20f;
    private const float DefaultPanelNudgeXTradersExtended = 380f;
    private const float DefaultPanelNudgeY = 0f;
    private const float DefaultWidth = 500f;
    private const float DefaultMapPanelWidth = 400f;
    private const float DefaultKeyPanelWidth = 340f;
    /// <summary>
    /// A height of 0 is the automatic setting described on PanelHeight, not a zero-pixel panel.
    /// </summary>
    private const float DefaultHeight = 0f;

    /// <summary>
    /// Guid is also the Harmony instance id and the id handed to ConfigSyncCompat. Changing it
    /// changes how other plugins and the sync layer identify this mod.
    /// </summary>
    public const string Guid = "com.drabevex.treasuremaps";
    public const string Name = "Treasure Maps";
    public const string Version = "1.3.10";

    /// <summary>
    /// These GUIDs must match the ids those plugins declare. Awake looks two of them up in
    /// Chainloader.PluginInfos.
    /// </summary>
    internal const string JotunnGuid = "com.jotunn.jotunn";
    internal const string JewelcraftingGuid = "org.bepinex.plugins.jewelcrafting";
    internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
    internal const string TradersExtendedGuid = "shudnal.TradersExtended";

    /// <summary>
    /// ConfigSyncAvailable is set once in Awake, before the first Admin call, and from then on it
    /// decides which of Admin's two binding paths every admin setting takes.
    /// </summary>
    internal static bool ConfigSyncAvailable;
    /// <summary>
    /// ConfigLocked is bound only when config sync is available. Otherwise it stays unassigned
    /// despite the null! initializer.
    /// </summary>
    private static ConfigEntry<bool> ConfigLocked = null!;

    /// <summary>
    /// Instance and Log are assigned at the very start of Awake, so code reached from Awake or
    /// later can use them. Before Awake they are null in spite of the null! marker.
    /// </summary>
    internal static TreasureMapsPlugin Instance = null!;
    internal static BepInEx.Logging.ManualLogSource Log = null!;

    /// <summary>
    /// Every ConfigEntry field below is static and gets its value in Awake. Code elsewhere reads
    /// .Value at the time of use, so a synced or edited value takes effect there without rebinding.
    /// </summary>
    internal static ConfigEntry<string> TraderNames = null!;
    internal static ConfigEntry<int> RestockDays = null!;
    internal static ConfigEntry<int> MaxActiveMaps = null!;
    internal static ConfigEntry<float> GuardianPriceMultiplier = null!;
    /// <summary>
    /// Auto prices a map from its treasure's estimated value. Set uses the biome's price. BepInEx
    /// stores this enum by member name, so renaming a member makes old files fall back to the
    /// default.
    /// </summary>
    internal enum PricingMode { Auto, Set }

    internal static ConfigEntry<PricingMode> Pricing = null!;
    internal static ConfigEntry<float> OtherBiomeChance = null!;
    internal static ConfigEntry<float> RestockPriceVariation = null!;
    internal static ConfigEntry<float> ShipwreckPriceMultiplier = null!;
    internal static ConfigEntry<int> SerpentMinStars = null!;
    internal static ConfigEntry<string> LateSerpent = null!;
    internal static ConfigEntry<string> LateSerpentKey = null!;
    internal static ConfigEntry<float> PriceValueMultiplier = null!;
    internal static ConfigEntry<int> MinimumMapPrice = null!;
    internal static ConfigEntry<string> MaterialValuePerTier = null!;
    internal static ConfigEntry<float> FishingPriceMultiplier = null!;
    internal static ConfigEntry<float> MarkerOffset = null!;
    /// <summary>
    /// PinIcon is the game's own Minimap.PinType enum. The config file stores the member name, such
    /// as Hildir1.
    /// </summary>
    internal static ConfigEntry<Minimap.PinType> PinIcon = null!;
    internal static ConfigEntry<bool> SharedMarkers = null!;
    internal static ConfigEntry<float> SpawnTriggerDistance = null!;
    internal static ConfigEntry<int> GuardianMinStars = null!;
    internal static ConfigEntry<int> GuardianMaxStars = null!;
    internal static ConfigEntry<float> GuardianHealthPerBoss = null!;
    internal static ConfigEntry<int> GuardianExtraDropRolls = null!;
    internal static ConfigEntry<float> GuardianAggroRange = null!;
    internal static ConfigEntry<int> GuardianChestLootRolls = null!;
    internal static ConfigEntry<bool> GuardianDropsChest = null!;
    internal static ConfigEntry<bool> GuardianGuardsChest = null!;
    internal static ConfigEntry<bool> GuardedChestLocked = null!;
    internal static ConfigEntry<float> GuardianChestValueBonus = null!;
    internal static ConfigEntry<string> GuardianBlacklist = null!;
    internal static ConfigEntry<int> ChestExtraLootRolls = null!;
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
    internal static ConfigEntry<int> CoinsMin = null!;
    internal static ConfigEntry<int> CoinsMax = null!;
    internal static ConfigEntry<float> CoinsTierMultiplier = null!;
    internal static ConfigEntry<string> Valuables = null!;
    internal static ConfigEntry<float> ValuablesTierMultiplier = null!;
    internal static ConfigEntry<float> MetalChance = null!;
    internal static ConfigEntry<int> MetalMin = null!;
    internal static ConfigEntry<int> MetalMax = null!;
    internal static ConfigEntry<int> BountyRefreshDays = null!;
    internal static ConfigEntry<int> MaxActiveBounties = null!;
    internal static ConfigEntry<float> BountyDungeonChance = null!;
    internal static ConfigEntry<float> BossHealthMultiplier = null!;
    internal static ConfigEntry<float> BossScale = null!;
    internal static ConfigEntry<bool> ExtraStarLooks = null!;
    internal static ConfigEntry<float> MaxCreatureScale = null!;
    internal static ConfigEntry<bool> DungeonSizeLimit = null!;
    internal static ConfigEntry<int> BossExtraLootRolls = null!;
    internal static ConfigEntry<float> BossIdolChance = null!;
    internal static ConfigEntry<string> ShipPrefab = null!;
    internal static ConfigEntry<float> ShipwreckHealthPercent = null!;
    internal static ConfigEntry<bool> ShipwreckSalvageable = null!;
    internal static ConfigEntry<int> ShipwreckLootRolls = null!;
    internal static ConfigEntry<int> SerpentCount = null!;
    internal static ConfigEntry<float> ShipwreckMinDepth = null!;
    internal static ConfigEntry<bool> GemsEnabled = null!;
    internal static ConfigEntry<float> GemChance = null!;
    internal static ConfigEntry<int> GemRolls = null!;
    internal static ConfigEntry<float> GemQualitySpread = null!;
    internal static ConfigEntry<string> GemExclusions = null!;
    internal static ConfigEntry<float> GuardianIdolChance = null!;
    internal static ConfigEntry<float> ChestIdolChance = null!;
    internal static ConfigEntry<string> BattleIdols = null!;
    internal static ConfigEntry<string> ProtectionIdols = null!;
    internal static ConfigEntry<bool> MatchIdolTier = null!;
    internal static ConfigEntry<float> PanelOffsetX = null!;
    /// <summary>
    /// Which of the three X nudges applies is chosen elsewhere. TradersExtendedLoaded, set in
    /// Awake, is the flag kept here for that choice.
    /// </summary>
    internal static ConfigEntry<float> PanelOffsetXTradersExtended = null!;
    internal static ConfigEntry<float> PanelOffsetXJatify = null!;
    /// <summary>
    /// TradersExtendedLoaded is filled once in Awake from Chainloader.PluginInfos. The soft
    /// dependency makes Traders Extended load first when present, so the check sees it.
    /// </summary>
    internal static bool TradersExtendedLoaded;
    internal static ConfigEntry<float> PanelOffsetY = null!;
    internal static ConfigEntry<float> PanelWidth = null!;
    internal static ConfigEntry<float> MapPanelWidth = null!;
    internal static ConfigEntry<bool> ExtraStars = null!;
    internal static ConfigEntry<float> PanelHeight = null!;
    internal static ConfigEntry<float> DungeonPanelWidth = null!;
    internal static ConfigEntry<bool> DungeonsEnabled = null!;
    internal static ConfigEntry<int> DungeonBasePrice = null!;
    internal static ConfigEntry<int> DungeonPricePerTier = null!;
    internal static ConfigEntry<int> DungeonSizeMin = null!;
    internal static ConfigEntry<int> DungeonSizeMax = null!;
    internal static ConfigEntry<int> DungeonKeyStock = null!;
    internal static ConfigEntry<int> DungeonKeyRestockDays = null!;
    internal static ConfigEntry<string> DungeonKeyTierWeights = null!;
    internal static ConfigEntry<string> DungeonKeyTierPrices = null!;
    internal static ConfigEntry<string> DungeonTier1Stars = null!;
    internal static ConfigEntry<string> DungeonTier2Stars = null!;
    internal static ConfigEntry<string> DungeonTier3Stars = null!;
    internal static ConfigEntry<float> DungeonPartyRange = null!;
    internal static ConfigEntry<float> DungeonFallDistance = null!;
    internal static ConfigEntry<string> DungeonExcluded = null!;
    internal static ConfigEntry<string> DungeonAutoDetect = null!;
    internal static ConfigEntry<string> DungeonSealedTypes = null!;
    internal static ConfigEntry<string> DungeonDoorPrefab = null!;
    internal static ConfigEntry<float> DungeonDoorScale = null!;
    internal static ConfigEntry<string> DungeonDoorWallPrefab = null!;
    internal static ConfigEntry<int> DungeonDoorWallsPerSide = null!;
    internal static ConfigEntry<bool> BountyTableEnabled = null!;
    internal static ConfigEntry<string> BountyTablePosition = null!;

    /// <summary>
    /// Awake runs once, when BepInEx creates the plugin. Everything the mod needs at startup
    /// happens here, in an order that later steps depend on.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Both parts must hold for sync to be used: ConfigSyncCompat must report CompiledIn, and
        // the sync plugin must be loaded. This must run before the first Admin call, because Admin
        // branches on the flag.
        ConfigSyncAvailable = ConfigSyncCompat.CompiledIn && Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
        if (ConfigSyncAvailable)
        {
            // The sync layer is initialized with this mod's id, name and version before any entry
            // is handed to it.
            ConfigSyncCompat.Initialize(Guid, Name, Version);
            // The lock entry is bound with Config.Bind rather than Admin, and then registered as
            // the locking entry. It decides whether the synced entries can be changed only by
            // admins.
            ConfigLocked = Config.Bind("1 - General", "Lock Configuration", true, "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            ConfigSyncCompat.AddLockingConfigEntry(ConfigLocked);
        }

        // From here on, the gameplay settings go through Admin. The TraderNames string is
        // comma-separated and is parsed wherever it is read, not here.
        TraderNames = Admin("1 - General", "TraderNames", "Hildir", "Comma-separated trader prefab names (or $npc tokens) that get the Treasure Maps panel.");
        // The AcceptableValueRange built from the constant triple is passed on through Admin into
        // the ConfigDescription, where BepInEx applies the clamping.
        RestockDays = Admin("1 - General", "RestockDays", DefaultRestockDays, "Every this many in-game days, each biome's map stock refills.", new AcceptableValueRange<int>(MinRestockDays, MaxRestockDays));
        MaxActiveMaps = Admin("1 - General", "MaxActiveMaps", DefaultMaxActiveMaps, "How many unfinished treasure maps a player can hold at once.", new AcceptableValueRange<int>(MinMaxActiveMaps, MaxMaxActiveMaps));
        // The section label, here 1 - General, groups the entries in the config file and config
        // manager. The key is the name saved in the file, so renaming a key drops the value
        // players have stored under it.
        Pricing = Admin("1 - General", "Pricing", PricingMode.Auto, "Auto: each treasure map costs the estimated value of the loot it leads to (what the items sell for, or what they are worth as crafting materials), times TreasureValuePriceMultiplier. Set: each map costs its biome's Price times the price multipliers.");
        OtherBiomeChance = Admin("4 - Loot", "OtherBiomeChance", DefaultOtherBiomeChance, "Percent chance each roll of a treasure's biome loot is taken from another biome whose boss has been beaten instead (the Meadows counts after Eikthyr, the Black Forest after the Elder, and so on). 0 = always the map's own biome. Derelict Karves already use the last boss's biome.", new AcceptableValueRange<float>(MinOtherBiomeChance, MaxOtherBiomeChance));
        // The C# field name and the file key differ here. PriceValueMultiplier is stored as
        // TreasureValuePriceMultiplier, so code searches must use the field name and config edits
        // the key.
        PriceValueMultiplier = Admin("1 - General", "TreasureValuePriceMultiplier", DefaultTreasureValuePriceMultiplier, "With Pricing set to Auto, a map costs its treasure's estimated value times this. Below 1 makes maps a bargain, above 1 makes them a gamble.", new AcceptableValueRange<float>(MinTreasureValuePriceMultiplier, MaxTreasureValuePriceMultiplier));
        RestockPriceVariation = Admin("1 - General", "RestockPriceVariation", DefaultRestockPriceVariation, "Each restock, every map's price moves up or down by up to this many percent, and stays there until the next restock.", new AcceptableValueRange<float>(MinRestockPriceVariation, MaxRestockPriceVariation));
        SerpentMinStars = Admin("3c - Shipwreck", "SerpentMinStars", DefaultSerpentMinStars, "Fewest stars the derelict karve's sea serpents have.", new AcceptableValueRange<int>(MinSerpentMinStars, MaxSerpentMinStars));
        LateSerpent = Admin("3c - Shipwreck", "LateSerpent", "BonemawSerpent", "Comma-separated sea creature prefabs that guard the derelict karve instead, once LateSerpentKey is set (first one found is used).");
        LateSerpentKey = Admin("3c - Shipwreck", "LateSerpentKey", "defeated_queen", "Global or player key after which the derelict karve is guarded by LateSerpent. Empty = never.");
        // The field ShipwreckPriceMultiplier is stored under the key AutoPriceMultiplier in the 3c
        // - Shipwreck section. Per its description, it multiplies on top of
        // TreasureValuePriceMultiplier in Auto pricing.
        ShipwreckPriceMultiplier = Admin("3c - Shipwreck", "AutoPriceMultiplier", DefaultAutoPriceMultiplier, "With Pricing set to Auto, a Derelict Karve map costs this times its treasure's estimated value (on top of TreasureValuePriceMultiplier).", new AcceptableValueRange<float>(MinAutoPriceMultiplier, MaxAutoPriceMultiplier));
        MinimumMapPrice = Admin("1 - General", "MinimumMapPrice", DefaultMinimumMapPrice, "With Pricing set to Auto, no treasure map costs less than this.", new AcceptableValueRange<int>(MinMinimumMapPrice, MaxMinimumMapPrice));
        MaterialValuePerTier = Admin("4 - Loot", "MaterialValuePerTier", "1,2,3,4,6,8,10,12", "Coins one piece of a material that stacks to 100 is worth, per biome tier (Meadows first). Used to value loot that has no sell price; items that stack less are worth more each, and crafted items are worth at least their ingredients.");
        GuardianPriceMultiplier = Admin("1 - General", "GuardianPriceMultiplier", DefaultGuardianPriceMultiplier, "The Guardian Hunt map costs the biome price times this.", new AcceptableValueRange<float>(MinGuardianPriceMultiplier, MaxGuardianPriceMultiplier));
        FishingPriceMultiplier = Admin("1 - General", "FishingPriceMultiplier", DefaultFishingPriceMultiplier, "The Fishing Treasure map costs the biome price times this.", new AcceptableValueRange<float>(MinFishingPriceMultiplier, MaxFishingPriceMultiplier));
        MarkerOffset = Admin("1 - General", "MarkerOffset", DefaultMarkerOffset, "The map marker is placed up to this many meters away from the real spot, so you have to look around a little.", new AcceptableValueRange<float>(MinMarkerOffset, MaxMarkerOffset));
        PinIcon = Admin("1 - General", "PinIcon", Minimap.PinType.Hildir1, "Map icon used for treasure markers.");
        SharedMarkers = Admin("1 - General", "SharedMarkers", true, "When someone buys a treasure map or accepts a bounty, its marker shows on every player's map, not just for the players on the hunt.");
        SpawnTriggerDistance = Admin("1 - General", "SpawnTriggerDistance", DefaultSpawnTriggerDistance, "The guardian or chest appears when you get this close to the real treasure spot.", new AcceptableValueRange<float>(MinSpawnTriggerDistance, MaxSpawnTriggerDistance));
        // HealthPerBossPercentage counts bosses from the guardian's own biome onward, using the
        // boss keys set under the Ocean biome entry. With the default 10 and the description's
        // rule, a Meadows guardian gets the bonus once after Eikthyr and twice once The Elder is
        // also beaten.
        GuardianHealthPerBoss = Admin("2 - Guardian", "HealthPerBossPercentage", DefaultHealthPerBossPercentage, "Guardian Hunt guardians and bounty targets get this much more health, in percent, for each boss beaten from their own biome onward (the boss keys in Biome 0 - Ocean > LootBossKeys). A Meadows guardian gets it once for Eikthyr, twice once The Elder is also beaten, and so on. Bosses of earlier biomes don't count.", new AcceptableValueRange<float>(MinHealthPerBossPercentage, MaxHealthPerBossPercentage));
        // MinStars and MaxStars each range from 0 to 2 and are bound separately. Their defaults, 1
        // and 2, keep min below max, but an edited file can reverse them.
        GuardianMinStars = Admin("2 - Guardian", "MinStars", DefaultMinStars, "Fewest stars a guardian can have.", new AcceptableValueRange<int>(MinMinStars, MaxMinStars));
        GuardianMaxStars = Admin("2 - Guardian", "MaxStars", DefaultMaxStars, "Most stars a guardian can have.", new AcceptableValueRange<int>(MinMaxStars, MaxMaxStars));
        // An aggro range of 0 is a special value that leaves the creature on the game's normal AI.
        // Any positive value also sets the give-up distance at 2.5 times this: the default 25 m
        // wakes guardians at 25 m and lets them give up at 62.5 m.
        GuardianAggroRange = Admin("2 - Guardian", "AggroRange", DefaultAggroRange, "Guardians (and the derelict karve's sea serpents) wake up and go after any player within this many meters, even one they can't see or hear. They give up once everyone is 2.5 times this far away. 0 = use the normal Valheim AI.", new AcceptableValueRange<float>(MinAggroRange, MaxAggroRange));
        GuardianExtraDropRolls = Admin("2 - Guardian", "ExtraDropRolls", DefaultExtraDropRolls, "Only used when GuardsChest is off. Extra times the guardian's own drop table is rolled into its loot, on top of its normal drops.", new AcceptableValueRange<int>(MinExtraDropRolls, MaxExtraDropRolls));
        GuardianChestLootRolls = Admin("2 - Guardian", "BiomeChestLootRolls", DefaultBiomeChestLootRolls, "Times the biome's treasure chest loot table is also rolled into the guardian's treasure.", new AcceptableValueRange<int>(MinBiomeChestLootRolls, MaxBiomeChestLootRolls));
        // GuardsChest switches between two loot paths. When it is on, ExtraDropRolls and
        // DropsChest are not used; when it is off, they decide what the dead guardian leaves.
        GuardianGuardsChest = Admin("2 - Guardian", "GuardsChest", true, "The guardian stands watch over a treasure chest that holds the biome's treasure chest loot plus its extra drops. The guardian itself only drops its normal loot. Off: the loot comes from the guardian when it dies (see DropsChest).");
        GuardedChestLocked = Admin("2 - Guardian", "ChestLockedUntilKilled", true, "The guarded chest can't be opened until its guardian is dead.");
        GuardianDropsChest = Admin("2 - Guardian", "DropsChest", true, "Only used when GuardsChest is off. When a guardian dies it leaves a treasure chest at its body, holding the biome's treasure chest loot plus its extra drops. Off: the loot is scattered on the ground instead.");
        GuardianChestValueBonus = Admin("2 - Guardian", "ChestValueBonus", DefaultChestValueBonus, "Percent more coins and valuables in a guardian's chest than in a Treasure Chest map's chest.", new AcceptableValueRange<float>(MinChestValueBonus, MaxChestValueBonus));
        GuardianBlacklist = Admin("2 - Guardian", "Blacklist", "Leech,Leech_cave,Serpent,Bat,Deathsquito,Hen,Chicken,Deer,Hare,Blob,BlobElite,BlobTar,Ghost,Tick,Hatchling,Gjall,Volture,BlobLava,DvergerMage,Dverger,DvergerMageFire,DvergerMageIce,DvergerMageSupport,Lox_Calf,Wolf_cub", "Creature prefabs never picked as guardians when the guardian list is auto-detected from the biome's spawns.");
        ChestExtraLootRolls = Admin("3 - Chest", "ExtraLootRolls", DefaultExtraLootRolls, "Extra times the biome's treasure chest loot table is rolled into the chest, on top of the normal roll.", new AcceptableValueRange<int>(MinExtraLootRolls, MaxExtraLootRolls));
        FishingRadius = Admin("3b - Fishing", "FishingRadius", DefaultFishingRadius, "Your fishing float has to land within this many meters of a Fishing Treasure marker.", new AcceptableValueRange<float>(MinFishingRadius, MaxFishingRadius));
        FishingBiteMin = Admin("3b - Fishing", "BiteDelayMin", DefaultBiteDelayMin, "Fewest seconds the float has to sit in the treasure area before the treasure bites.", new AcceptableValueRange<float>(MinBiteDelayMin, MaxBiteDelayMin));
        FishingBiteMax = Admin("3b - Fishing", "BiteDelayMax", DefaultBiteDelayMax, "Most seconds the float has to sit in the treasure area before the treasure bites.", new AcceptableValueRange<float>(MinBiteDelayMax, MaxBiteDelayMax));
        FishingLootRolls = Admin("3b - Fishing", "LootRolls", DefaultLootRolls, "Times the biome's treasure chest loot table is rolled for a fished-up treasure.", new AcceptableValueRange<int>(MinLootRolls, MaxLootRolls));
        FishingIdolChance = Admin("3b - Fishing", "IdolChance", DefaultIdolChance, "Percent chance a fished-up treasure also holds a Battle or Protection Idol.", new AcceptableValueRange<float>(MinIdolChance, MaxIdolChance));
        // BaitLevels is a single string of Prefab:Level pairs separated by commas, parsed where it
        // is used. An unlisted bait counts as level 0, so new bait prefabs need an entry here to
        // give a bonus.
        BaitLevels = Admin("3b - Fishing", "BaitLevels", "FishingBait:0,FishingBaitForest:1,FishingBaitSwamp:2,FishingBaitCave:3,FishingBaitPlains:4,FishingBaitOcean:4,FishingBaitMistlands:5,FishingBaitAshlands:6,FishingBaitDeepNorth:7", "How good each bait is for fishing up treasure, as BaitPrefab:Level. Better bait gives a richer haul and is used up when the treasure is landed. Unlisted bait counts as level 0.");
        // Per the description, a fractional total becomes a chance of one more roll. With the
        // default 0.5 per level, bait level 3 gives 1.5, meaning one extra roll plus a chance of a
        // second.
        BaitExtraRollsPerLevel = Admin("3b - Fishing", "BaitExtraLootRollsPerLevel", DefaultBaitExtraLootRollsPerLevel, "Extra loot table rolls per bait level (fractions give a chance of one more roll).", new AcceptableValueRange<float>(MinBaitExtraLootRollsPerLevel, MaxBaitExtraLootRollsPerLevel));
        BaitValueBonusPerLevel = Admin("3b - Fishing", "BaitCoinsAndValuablesPercentPerLevel", DefaultBaitCoinsAndValuablesPercentPerLevel, "Percent more coins and valuables per bait level.", new AcceptableValueRange<float>(MinBaitCoinsAndValuablesPercentPerLevel, MaxBaitCoinsAndValuablesPercentPerLevel));
        BaitIdolBonusPerLevel = Admin("3b - Fishing", "BaitIdolChancePerLevel", DefaultBaitIdolChancePerLevel, "Percentage points added to the idol chance per bait level.", new AcceptableValueRange<float>(MinBaitIdolChancePerLevel, MaxBaitIdolChancePerLevel));
        BaitGemTierPerLevel = Admin("3b - Fishing", "BaitGemQualityPerLevel", DefaultBaitGemQualityPerLevel, "How far each bait level shifts Jewelcrafting gem odds toward better gems, in biome tiers.", new AcceptableValueRange<float>(MinBaitGemQualityPerLevel, MaxBaitGemQualityPerLevel));
        BountyRefreshDays = Admin("3d - Bounties", "BountyRefreshDays", DefaultBountyRefreshDays, "Every this many in-game days, the Bounties board refreshes with a new bounty for each biome.", new AcceptableValueRange<int>(MinBountyRefreshDays, MaxBountyRefreshDays));
        MaxActiveBounties = Admin("3d - Bounties", "MaxActiveBounties", DefaultMaxActiveBounties, "How many unfinished bounties a player can have at once (separate from treasure maps).", new AcceptableValueRange<int>(MinMaxActiveBounties, MaxMaxActiveBounties));
        BountyDungeonChance = Admin("3d - Bounties", "BountyDungeonChance", DefaultBountyDungeonChance, "Percent chance a bounty leads inside one of the biome's dungeons (for biomes with DungeonLocations). Otherwise the target roams outdoors.", new AcceptableValueRange<float>(MinBountyDungeonChance, MaxBountyDungeonChance));
        BossHealthMultiplier = Admin("3d - Bounties", "BossHealthMultiplier", DefaultBossHealthMultiplier, "The bounty target has this many times its normal health (on top of being 2 stars).", new AcceptableValueRange<float>(MinBossHealthMultiplier, MaxBossHealthMultiplier));
        BossScale = Admin("3d - Bounties", "BossScale", DefaultBossScale, "Size of the bounty target compared to the normal creature. Also used for guardians and dungeon champions. Limited by 8 - Creatures > MaxCreatureScale and DungeonSizeLimit.", new AcceptableValueRange<float>(MinBossScale, MaxBossScale));
        ExtraStarLooks = Admin("8 - Creatures", "ExtraStarLooks", true, "Creatures with 3 or more stars keep growing and changing color with each extra star, continuing the game's own 1 and 2 star steps. Turned off automatically when Creature Level and Loot Control is installed, since it handles this itself.");
        MaxCreatureScale = Admin("8 - Creatures", "MaxCreatureScale", DefaultMaxCreatureScale, "Largest size a creature can reach outside dungeons from extra stars and BossScale together, compared to its normal size. Never shrinks a creature below the game's own 2 star size.", new AcceptableValueRange<float>(MinMaxCreatureScale, MaxMaxCreatureScale));
        DungeonSizeLimit = Admin("8 - Creatures", "DungeonSizeLimit", true, "Inside dungeons, creatures never grow past the game's own 2 star size, so they still fit through doors and hallways. Extra stars still change their color, and bosses there keep their extra health but not BossScale.");
        BossExtraLootRolls = Admin("3d - Bounties", "BossExtraLootRolls", DefaultBossExtraLootRolls, "Extra rolls of the biome's treasure chest loot table the bounty target drops, on top of the usual guardian loot.", new AcceptableValueRange<int>(MinBossExtraLootRolls, MaxBossExtraLootRolls));
        BossIdolChance = Admin("3d - Bounties", "BossIdolChance", DefaultBossIdolChance, "Percent chance the bounty target drops a Battle or Protection Idol.", new AcceptableValueRange<float>(MinBossIdolChance, MaxBossIdolChance));
        ShipPrefab = Admin("3c - Shipwreck", "ShipPrefab", "Karve", "Ship prefab used for the derelict.");
        ShipwreckHealthPercent = Admin("3c - Shipwreck", "WreckHealthPercent", DefaultWreckHealthPercent, "The derelict spawns damaged, with this percent of its health.", new AcceptableValueRange<float>(MinWreckHealthPercent, MaxWreckHealthPercent));
        ShipwreckSalvageable = Admin("3c - Shipwreck", "Salvageable", true, "If on, the emptied derelict stays behind as a (damaged) ship you can repair and sail. If off, it sinks once its hold is emptied.");
        // The derelict's loot rolls reuse the fishing default and maximum with their own minimum
        // of 1, so the hold is always rolled at least once.
        ShipwreckLootRolls = Admin("3c - Shipwreck", "LootRolls", DefaultLootRolls, "Times the Ocean loot table is rolled into the derelict's hold.", new AcceptableValueRange<int>(MinShipwreckLootRolls, MaxLootRolls));
        SerpentCount = Admin("3c - Shipwreck", "SerpentCount", DefaultSerpentCount, "Sea serpents guarding the derelict.", new AcceptableValueRange<int>(MinSerpentCount, MaxSerpentCount));
        ShipwreckMinDepth = Admin("3c - Shipwreck", "MinWaterDepth", DefaultMinWaterDepth, "The derelict is placed where the sea is at least this deep, out where serpents live.", new AcceptableValueRange<float>(MinMinWaterDepth, MaxMinWaterDepth));
        CoinsMin = Admin("4 - Loot", "CoinsMin", DefaultCoinsMin, "Fewest coins in a reward before biome scaling.", new AcceptableValueRange<int>(MinCoinsMin, MaxCoinsMin));
        CoinsMax = Admin("4 - Loot", "CoinsMax", DefaultCoinsMax, "Most coins in a reward before biome scaling.", new AcceptableValueRange<int>(MinCoinsMax, MaxCoinsMax));
        // Coins scale by the formula in the description, 1 + scaling × (tier − 1). At the default
        // 0.75, a Swamp reward (tier 3) is multiplied by 2.5, so the 40 to 90 coin range becomes
        // 100 to 225.
        CoinsTierMultiplier = Admin("4 - Loot", "CoinsBiomeScaling", DefaultCoinsBiomeScaling, "Coins are multiplied by 1 + this x (biome tier - 1). Meadows is tier 1, Deep North tier 8.", new AcceptableValueRange<float>(MinCoinsBiomeScaling, MaxCoinsBiomeScaling));
        // Valuables is one string of Prefab:Min:Max triples separated by commas, parsed where it
        // is read. The default gives 1 to 3 Amber and 0 to 2 of each of the others before biome
        // scaling.
        Valuables = Admin("4 - Loot", "Valuables", "Amber:1:3,AmberPearl:0:2,Ruby:0:2,SilverNecklace:0:1", "Valuables added to every reward, as Prefab:Min:Max entries.");
        ValuablesTierMultiplier = Admin("4 - Loot", "ValuablesBiomeScaling", DefaultValuablesBiomeScaling, "Valuable amounts are multiplied by 1 + this x (biome tier - 1).", new AcceptableValueRange<float>(MinValuablesBiomeScaling, MaxValuablesBiomeScaling));
        MetalChance = Admin("4 - Loot", "MetalChance", DefaultMetalChance, "Percent chance a reward also has bars of its biome's metal (set per biome under Metals). Derelict Karves use the biome their hold is from.", new AcceptableValueRange<float>(MinMetalChance, MaxMetalChance));
        MetalMin = Admin("4 - Loot", "MetalMin", DefaultMetalMin, "Fewest metal bars when metal is found.", new AcceptableValueRange<int>(MinMetalMin, MaxMetalMin));
        MetalMax = Admin("4 - Loot", "MetalMax", DefaultMetalMax, "Most metal bars when metal is found.", new AcceptableValueRange<int>(MinMetalMax, MaxMetalMax));
        GemsEnabled = Admin("4b - Jewelcrafting", "Enabled", true, "If Jewelcrafting is installed, treasure rewards can include its gems. Does nothing without Jewelcrafting.");
        GemChance = Admin("4b - Jewelcrafting", "GemChance", DefaultGemChance, "Percent chance a treasure reward (chest, guardian or fishing) includes Jewelcrafting gems.", new AcceptableValueRange<float>(MinGemChance, MaxGemChance));
        GemRolls = Admin("4b - Jewelcrafting", "GemRolls", DefaultGemRolls, "How many gems are rolled when a reward includes gems.", new AcceptableValueRange<int>(MinGemRolls, MaxGemRolls));
        // QualitySpread only widens or narrows gem odds around the biome's usual quality. Its
        // floor of 0.2 keeps it from collapsing to zero.
        GemQualitySpread = Admin("4b - Jewelcrafting", "QualitySpread", DefaultQualitySpread, "How much gem quality varies around the biome's usual quality (Shattered, Uncut, Simple, Advanced, Perfect). Meadows centers on Shattered, Deep North on Perfect. Lower = stricter, higher = more surprises.", new AcceptableValueRange<float>(MinQualitySpread, MaxQualitySpread));
        GemExclusions = Admin("4b - Jewelcrafting", "ExcludedGems", "", "Comma-separated gem prefabs that never drop from treasures, e.g. Perfect_Black_Socket.");
        // Only these two gem settings clear GemCatalog when they change, so the catalog is not
        // kept from the old spread or exclusions. The other gem settings are read without clearing
        // it.
        GemQualitySpread.SettingChanged += (s, e) => GemCatalog.Clear();
        GemExclusions.SettingChanged += (s, e) => GemCatalog.Clear();
        GuardianIdolChance = Admin("5 - Idols", "GuardianIdolChance", DefaultGuardianIdolChance, "Percent chance a guardian also drops a Battle or Protection Idol.", new AcceptableValueRange<float>(MinGuardianIdolChance, MaxGuardianIdolChance));
        ChestIdolChance = Admin("5 - Idols", "ChestIdolChance", DefaultChestIdolChance, "Percent chance a treasure chest also contains a Battle or Protection Idol.", new AcceptableValueRange<float>(MinChestIdolChance, MaxChestIdolChance));
        // An empty idol list means automatic detection from the Forge of Potential recipes, not
        // "no idols".
        BattleIdols = Admin("5 - Idols", "BattleIdolPrefabs", "", "Comma-separated Battle Idol prefab names. Leave empty to detect them automatically from the Forge of Potential upgrade recipes.");
        ProtectionIdols = Admin("5 - Idols", "ProtectionIdolPrefabs", "", "Comma-separated Protection Idol prefab names. Leave empty to detect them automatically from the Forge of Potential upgrade recipes.");
        MatchIdolTier = Admin("5 - Idols", "MatchBiomeTier", true, "Pick the idol tier that matches the map's biome (Wooden for Meadows, Bronze for Black Forest, and so on). If off, any idol can drop.");
        DungeonsEnabled = Admin("3e - Dungeons", "Enabled", true, "Hildir sells Dungeon Keys in a panel next to her Treasure Maps. Using one takes you and everyone near you into a new, uncharted dungeon of that biome. Leaving it brings you back to Hildir and the dungeon is gone for good.");
        DungeonBasePrice = Admin("3e - Dungeons", "BasePrice", DefaultBasePrice, "Coin price of a Dungeon Key before the biome is added.", new AcceptableValueRange<int>(MinBasePrice, MaxBasePrice));
        DungeonPricePerTier = Admin("3e - Dungeons", "PricePerBiomeTier", DefaultPricePerBiomeTier, "Coins added to a Dungeon Key's price for each biome tier (Black Forest is tier 2, Swamp 3, Mountains 4, Mistlands 6, Deep North 8).", new AcceptableValueRange<int>(MinPricePerBiomeTier, MaxPricePerBiomeTier));
        DungeonSizeMin = Admin("3e - Dungeons", "SizeMin", DefaultSizeMin, "Smallest size of a key's dungeon, as a multiple of the normal dungeon's number of rooms.", new AcceptableValueRange<int>(MinSizeMin, MaxSizeMin));
        DungeonSizeMax = Admin("3e - Dungeons", "SizeMax", DefaultSizeMax, "Largest size of a key's dungeon, as a multiple of the normal dungeon's number of rooms.", new AcceptableValueRange<int>(MinSizeMax, MaxSizeMax));
        DungeonKeyStock = Admin("3e - Dungeons", "KeyStock", DefaultKeyStock, "Dungeon Keys of each biome Hildir has per key restock (shared by everyone).", new AcceptableValueRange<int>(MinKeyStock, MaxKeyStock));
        DungeonKeyRestockDays = Admin("3e - Dungeons", "KeyRestockDays", DefaultKeyRestockDays, "Every this many in-game days, each biome's Dungeon Key stock refills.", new AcceptableValueRange<int>(MinKeyRestockDays, MaxKeyRestockDays));
        // Tier weights and price multipliers are plain comma-separated strings, parsed where they
        // are read. The defaults 60,30,10 give a restocked key a 60 % chance of tier 1, 30 % of
        // tier 2 and 10 % of tier 3.
        DungeonKeyTierWeights = Admin("3e - Dungeons", "KeyTierWeights", "60,30,10", "How likely each restocked key is to be tier 1, 2 or 3, as comma-separated weights. Each biome's key rolls its tier at every key restock.");
        DungeonKeyTierPrices = Admin("3e - Dungeons", "KeyTierPriceMultipliers", "1,1.25,1.5", "Price multiplier for tier 1, 2 and 3 keys, comma-separated.");
        // Each tier's stars are a min-max string, such as 1-2, rather than two numeric entries, so
        // no range check applies to them at bind time.
        DungeonTier1Stars = Admin("3e - Dungeons", "Tier1Stars", "1-2", "Stars of the creatures in a tier 1 key's dungeon (min-max). The dungeon's champion always has the max, plus the bounty target's health and size (see 3d - Bounties).");
        DungeonTier2Stars = Admin("3e - Dungeons", "Tier2Stars", "2-3", "Stars of the creatures in a tier 2 key's dungeon (min-max).");
        DungeonTier3Stars = Admin("3e - Dungeons", "Tier3Stars", "3-4", "Stars of the creatures in a tier 3 key's dungeon (min-max).");
        DungeonPartyRange = Admin("3e - Dungeons", "PartyRange", DefaultPartyRange, "Players within this many meters of whoever uses a Dungeon Key are taken into the dungeon too.", new AcceptableValueRange<float>(MinPartyRange, MaxPartyRange));
        DungeonFallDistance = Admin("3e - Dungeons", "FallOutDistance", DefaultFallOutDistance, "Falling this many meters below a dungeon's entrance counts as falling out of it. If no one else is inside, you are brought back to Hildir and get your key back; otherwise you are put back at the entrance.", new AcceptableValueRange<float>(MinFallOutDistance, MaxFallOutDistance));
        DungeonExcluded = Admin("3e - Dungeons", "SkippedDungeonTypes", "TrollCave,MorgenHole", "Comma-separated dungeon location prefixes that Dungeon Keys never lead to, even if they are in a biome's DungeonLocations. A biome left with no dungeons has no key.");
        DungeonSealedTypes = Admin("3e - Dungeons", "SealedEntrances", "MountainCave,Mistlands_DvergrTownEntrance,SunkenCrypt", "Comma-separated dungeon location prefixes whose entrance is sealed with two big doors and walls. You start just inside, and using a door takes you back to Hildir.");
        // This comparison runs after the entry is bound, so it sees the value stored in the file.
        // Only an exact string match is replaced: a user who reordered the list or added spaces
        // keeps that value as written.
        if (DungeonSealedTypes.Value == "MountainCave,Mistlands_DvergrTownEntrance")
            DungeonSealedTypes.Value = (string)DungeonSealedTypes.DefaultValue; // adds SunkenCrypt to the old default
        DungeonDoorPrefab = Admin("3e - Dungeons", "ExitDoorPrefab", "darkwood_gate,wood_gate,iron_grate", "Comma-separated prefabs tried for the big door that seals a dungeon's entrance (first one found is used). It can't be broken or opened; using it leaves the dungeon.");
        DungeonDoorScale = Admin("3e - Dungeons", "ExitDoorScale", DefaultExitDoorScale, "Size of the big door sealing a dungeon's entrance.", new AcceptableValueRange<float>(MinExitDoorScale, MaxExitDoorScale));
        // DungeonWeapons and DvergrReduxCompat are handed this plugin instance in the middle of
        // the dungeon settings, so their own binding happens here in Awake, after
        // ConfigSyncAvailable is known.
        DungeonWeapons.Bind(this);
        DvergrReduxCompat.Bind(this);
        // Door walls are stretched to the door's height, so the wall prefab and ExitDoorScale
        // together decide how the sealed entrance looks.
        DungeonDoorWallPrefab = Admin("3e - Dungeons", "ExitWallPrefab", "stone_wall_4x2,stone_wall_2x1,woodwall", "Comma-separated prefabs tried for the walls on each side of the big door (first one found is used). They are stretched to the door's height and can't be broken.");
        DungeonDoorWallsPerSide = Admin("3e - Dungeons", "ExitWallsPerSide", DefaultExitWallsPerSide, "How many walls stand on each side of the big door to fill the rest of the entrance.", new AcceptableValueRange<int>(MinExitWallsPerSide, MaxExitWallsPerSide));
        DungeonAutoDetect = Admin("3e - Dungeons", "AutoDetectBiomes", "DeepNorth", "Comma-separated biomes whose key dungeons are found automatically when the biome's DungeonLocations is empty: every enclosed dungeon of that biome. The log lists what was found.");
        // Changing the skipped or auto-detected dungeon types calls DungeonKeys.ClearDetected, so
        // the dungeons found under the old values are not kept. Other dungeon settings don't
        // trigger this.
        DungeonExcluded.SettingChanged += (s, e) => DungeonKeys.ClearDetected();
        DungeonAutoDetect.SettingChanged += (s, e) => DungeonKeys.ClearDetected();
        // The UI settings are bound with Config.Bind and not Admin, so each player keeps their own
        // values and they are never synced or locked.
        PanelOffsetX = Config.Bind("6 - UI", "PanelNudgeX", DefaultPanelNudgeX, "Horizontal nudge for the Treasure Maps panel, measured from the right edge of Hildir's store panel. Used with the vanilla store when Traders Extended isn't installed, and leaves room for the vanilla Sell button.");
        PanelOffsetXJatify = Config.Bind("6 - UI", "PanelNudgeXJatify", DefaultPanelNudgeXJatify,
            "Horizontal nudge for the Treasure Maps panel when Jatify UI's store window is used, measured from its right edge.");
        PanelOffsetXTradersExtended = Config.Bind("6 - UI", "PanelNudgeXTradersExtended", DefaultPanelNudgeXTradersExtended,
            "Horizontal nudge for the Treasure Maps panel when Traders Extended is installed, so it clears Traders Extended's own panel.");
        // This lookup relies on the soft dependency on Traders Extended having loaded it first.
        TradersExtendedLoaded = Chainloader.PluginInfos.ContainsKey(TradersExtendedGuid);
        PanelOffsetY = Config.Bind("6 - UI", "PanelNudgeY", DefaultPanelNudgeY, "Extra vertical nudge for the Treasure Maps panel. It lines up with the top of Hildir's store by default.");
        PanelWidth = Config.Bind("6 - UI", "Width", DefaultWidth, "Width of the Bounties panel.");
        MapPanelWidth = Config.Bind("6 - UI", "MapPanelWidth", DefaultMapPanelWidth,
            "Width of the Treasure Maps panel.");
        ExtraStars = Config.Bind("6 - UI", "ShowExtraStars", true,
            "Show 3 or more stars above creatures with more than 2 stars (the game only shows up to 2). Turned off automatically when Creature Level and Loot Control is installed, since it shows its own.");
        // Changing ShowExtraStars calls ExtraStarsPatch.Reset, so the star display follows the new
        // value.
        ExtraStars.SettingChanged += (s, e) => ExtraStarsPatch.Reset();
        DungeonPanelWidth = Config.Bind("6 - UI", "KeyPanelWidth", DefaultKeyPanelWidth,
            "Width of the Dungeon Keys panel. Its height fits the keys on sale.");
        PanelHeight = Config.Bind("6 - UI", "Height", DefaultHeight, "Height of the Treasure Maps and Bounties panels. 0 = tall enough to show every bounty without scrolling (as far as the screen allows).");
        // The Bounty Table settings are also per-player entries. Per its description, a changed
        // Position takes effect only when the camp next loads.
        BountyTableEnabled = Config.Bind("7 - Bounty Table", "Enabled", true, "Put a Bounty Table at Hildir's camp, under the lantern to the left of the firepit. Using it opens the Bounties panel.");
        BountyTablePosition = Config.Bind("7 - Bounty Table", "Position", "", "Where the Bounty Table stands in Hildir's camp, as x,y,z in meters relative to the camp's center. Empty = under the lantern to the left of the firepit. Takes effect the next time the camp loads.");
        // The per-biome settings are bound last, just before AddLocalization, which iterates
        // BiomeCatalog.All to name each biome's Dungeon Key.
        BiomeCatalog.BindConfig(this);

        // AddLocalization reads DungeonPartyRange.Value, so it has to come after that entry is
        // bound. The radius shown in the key text is formatted from the value present at this
        // point.
        AddLocalization();

        // These console commands are registered through Jotunn's CommandManager, one instance
        // each.
        CommandManager.Instance.AddConsoleCommand(new ListMapsCommand());
        CommandManager.Instance.AddConsoleCommand(new JoinMapCommand());
        CommandManager.Instance.AddConsoleCommand(new LeaveMapCommand());
        CommandManager.Instance.AddConsoleCommand(new ClearHuntsCommand());
        CommandManager.Instance.AddConsoleCommand(new RestockCommand());
        CommandManager.Instance.AddConsoleCommand(new RestockMapsCommand());
        CommandManager.Instance.AddConsoleCommand(new RestockBountiesCommand());
        CommandManager.Instance.AddConsoleCommand(new RestockKeysCommand());
        CommandManager.Instance.AddConsoleCommand(new GiveMapCommand());
        CommandManager.Instance.AddConsoleCommand(new SpawnChampionCommand());

        // BountyTableSpot.Init and DungeonKeys.Register run after the settings and translations
        // are in place.
        BountyTableSpot.Init();
        DungeonKeys.Register();
        // Config.SettingChanged fires for any entry in this plugin's config file, UI entries
        // included. Every such change calls TreasureValue.Clear, so cached treasure values are not
        // kept across pricing or loot changes.
        Config.SettingChanged += (sender, args) => TreasureValue.Clear();
        // Both behaviours are added to the plugin's own GameObject, so they share its lifetime.
        gameObject.AddComponent<TreasureHuntManager>();
        gameObject.AddComponent<DungeonTicker>();
        // Patching comes after every entry is bound, so the static ConfigEntry fields are assigned
        // before any patched game method can run. The Harmony id is the plugin GUID.
        var harmony = new Harmony(Guid);
        // PatchAll applies every Harmony-annotated patch class in this assembly. The compat setups
        // that follow get the same Harmony instance for the patches they add.
        harmony.PatchAll();
        JewelcraftingCompat.Setup(harmony);
        DvergrReduxCompat.Setup(harmony);
    }

    /// <summary>
    /// An admin-only setting: synced if Conditional Config Sync is installed, otherwise a config entry
    /// that only players with admin authority can change.
    /// </summary>
    internal ConfigEntry<T> Admin<T>(string section, string key, T value, string description,
        AcceptableValueBase? range = null)
    {
        // Admin reads ConfigSyncAvailable, so it gives the right result only for calls made after
        // Awake sets that flag. Both paths bind under the same section and key, so the value in
        // the file is the same either way.
        if (ConfigSyncAvailable)
        {
            // On the sync path, the description carries only the text and range, with no
            // IsAdminOnly tag. The entry is handed to ConfigSyncCompat, which handles its syncing
            // and locking instead of Jotunn.
            var entry = Config.Bind(section, key, value, new ConfigDescription(description, range));
            ConfigSyncCompat.AddConfigEntry(entry);
            return entry;
        }

        // Without the sync plugin, the entry is tagged IsAdminOnly through Jotunn's
        // ConfigurationManagerAttributes. Under the plugin's SynchronizationMode, Jotunn then
        // syncs it from the server and keeps non-admins from changing it.
        return Config.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// AddLocalization builds all English strings in one dictionary and registers them in a single
    /// AddTranslation call. Keys are written without the leading $ that game text uses to refer to
    /// them.
    /// </summary>
    private static void AddLocalization()
    {
        // Keys are added through the collection initializer, which calls Add. A duplicated key
        // would throw when Awake runs, so each key may appear only once. The $1, $2 and $3 markers
        // are placeholders that the calling code fills in.
        var translations = new Dictionary<string, string>
        {
            { "tm_panel_title", Name },
            { "tm_panel_subtitle", "Dig up a chest, hunt a guardian, or fish up a sunken hoard." },
            { "tm_type_fishing", "Fishing Treasure" },
            { "tm_type_shipwreck", "Derelict Karve" },
            { "tm_pin_shipwreck", "Derelict karve ($1)" },
            { "tm_biome_ocean", "Ocean" },
            { "tm_tip_shipwreck", "A derelict karve drifts far out at sea, guarded by a sea serpent." },
            { "tm_tip_shipwreck_loot", "The hold should be carrying items from $1." },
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
            { "tm_tip_guardian", "A $2 creature guards its treasure." },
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
            { "tm_msg_guarded", "The guardian won't let you open this chest while it lives." },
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
            { "tm_page_tab", "Treasure" },
            { "tm_page_title", "Treasure" },
            { "tm_page_count", "$1 active" },
            { "tm_page_stat_chests", "Chests" },
            { "tm_page_stat_guardians", "Guardians" },
            { "tm_page_stat_fishing", "Fishing" },
            { "tm_page_stat_shipwrecks", "Shipwrecks" },
            { "tm_page_stat_bounties", "Bounties" },
            { "tm_page_hunt", "HUNT" },
            { "tm_page_status", "STATUS" },
            { "tm_page_owner", "OWNER" },
            { "tm_page_you", "You" },
            { "tm_page_kind_map", "Treasure map" },
            { "tm_page_kind_bounty", "Bounty" },
            { "tm_page_foot", "Hildir sells treasure maps · bounties are posted on the Bounty Table in her camp" },
            { "tm_biome_meadows", "Meadows" },
            { "tm_biome_blackforest", "Black Forest" },
            { "tm_biome_swamp", "Swamp" },
            { "tm_biome_mountain", "Mountains" },
            { "tm_biome_plains", "Plains" },
            { "tm_biome_mistlands", "Mistlands" },
            { "tm_biome_ashlands", "Ashlands" },
            { "tm_biome_deepnorth", "Deep North" },
            { "tm_dungeon_title", "Dungeon Keys" },
            { "tm_dkey_tier_short", "(Tier $1)" },
            { "tm_dkey_tier", "Tier $1: creatures have $2-$3 stars" },
            { "tm_dkey_tier_one", "Tier $1: creatures have $2 stars" },
            { "tm_weapon_champion", "$1 champion's weapon" },
            { "tm_weapon_bonus", "+$1 damage, +$2 durability" },
            { "tm_weapon_grade_fine", "Fine" },
            { "tm_weapon_grade_superior", "Superior" },
            { "tm_weapon_grade_masterwork", "Masterwork" },
            { "tm_weapon_grade_legendary", "Legendary" },
            { "tm_weapon_stat_speed", "+$1% attack speed" },
            { "tm_weapon_stat_stamina", "-$1 stamina per attack" },
            { "tm_weapon_stat_eitr", "-$1 eitr per attack" },
            { "tm_weapon_stat_lifesteal", "Heals you for $1 on each hit" },
            { "tm_weapon_stat_stagger", "+$1% stagger" },
            { "tm_weapon_stat_element", "+$1 $2 damage" },
            { "tm_weapon_element_fire", "fire" },
            { "tm_weapon_element_frost", "frost" },
            { "tm_weapon_element_lightning", "lightning" },
            { "tm_weapon_element_poison", "poison" },
            { "tm_weapon_element_spirit", "spirit" },
            { "tm_weapon_trait_parrystagger", "Staggering Parry" },
            { "tm_weapon_trait_parrystagger_desc", "Parrying with this weapon equipped always staggers the attacker" },
            { "tm_weapon_trait_executioner", "Executioner" },
            { "tm_weapon_trait_executioner_desc", "+$1% damage to enemies below $2% health" },
            { "tm_weapon_trait_featherweight", "Featherweight" },
            { "tm_weapon_trait_featherweight_desc", "Weighs almost nothing" },
            { "tm_armor_champion", "$1 champion's armor" },
            { "tm_gem_innate", "Built-in $1" },
            { "tm_armor_bonus", "+$1 armor, +$2 durability" },
            { "tm_armor_stat_move", "+$1% movement speed" },
            { "tm_armor_stat_staminaregen", "+$1% stamina regen" },
            { "tm_armor_stat_healthregen", "+$1% health regen" },
            { "tm_armor_stat_carry", "+$1 carry weight" },
            { "tm_armor_stat_flatarmor", "+$1 bonus armor to you" },
            { "tm_shield_champion", "$1 champion's shield" },
            { "tm_shield_bonus", "+$1 block armor, +$2 durability" },
            { "tm_weapon_stat_block", "+$1 block armor" },
            { "tm_armor_stat_resist", "Resistant to $1" },
            { "tm_weapon_trait_thorns", "Thorns" },
            { "tm_weapon_trait_thorns_desc", "Melee attackers take $1% of the damage they deal back" },
            { "tm_weapon_trait_hearty", "Hearty" },
            { "tm_weapon_trait_hearty_desc", "+$1 max health while equipped" },
            { "tm_weapon_trait_tireless", "Tireless" },
            { "tm_weapon_trait_tireless_desc", "+$1 max stamina while equipped" },
            { "tm_weapon_stat_knockback", "+$1% knockback" },
            { "tm_weapon_stat_extratype", "+$1 $2 damage" },
            { "tm_damage_blunt", "blunt" },
            { "tm_damage_slash", "slash" },
            { "tm_damage_pierce", "pierce" },
            { "tm_weapon_trait_stalwart", "Stalwart" },
            { "tm_weapon_trait_stalwart_desc", "You take $1% less stagger" },
            { "tm_dungeon_subtitle", "Each key opens a portal to a more difficult dungeon." },
            { "tm_dungeon_key", "Dungeon Key" },
            { "tm_dkey_desc", "A key to a dangerous dungeon. Everyone in a " + DungeonPartyRange.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "m radius will be transported upon use." },
            { "tm_tip_dungeon", "A key to a dangerous $1 dungeon. Everyone in a " + DungeonPartyRange.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "m radius will be transported upon use. If you die, Hildir will send someone to collect your gear." },
            { "tm_dungeon_inside", "You can't use a Dungeon Key here." },
            { "tm_dungeon_opening", "The key turns..." },
            { "tm_dungeon_busy", "Too many dungeons are open right now. Try again later." },
            { "tm_dungeon_failed", "The dungeon could not be opened. Your key is safe." },
            { "tm_dungeon_enter", "Entering the dungeon" },
            { "tm_dungeon_left", "The dungeon closes behind you" },
            { "tm_dungeon_nospace", "You need a free inventory slot." },
            { "tm_dungeon_wall", "Sealed door" },
            { "tm_dungeon_fell", "You fell out of the dungeon. Hildir gives you your key back." },
            { "tm_dungeon_leave", "Leave the dungeon" },
        };
        // Each biome from BiomeCatalog gets a Dungeon Key display name derived from its own name
        // token.
        foreach (var biome in BiomeCatalog.All)
        {
            // Ocean entries are skipped, so no Dungeon Key name is made for them.
            if (biome.IsOcean) continue;
            // The biome's name token is looked up without its $ prefix. If no matching English
            // string exists, display stays null and the key name falls back to biome.Key. For
            // example, a token of $tm_biome_swamp gives Dungeon Key (Swamp).
            translations.TryGetValue(biome.NameToken.TrimStart('$'), out var display);
            // The indexer is used here rather than Add, so a key name that already exists is
            // overwritten instead of throwing. DungeonKeys.NameToken decides which key the string
            // is stored under.
            translations[DungeonKeys.NameToken(biome).TrimStart('$')] = "Dungeon Key (" + (display ?? biome.Key) + ")";
        }
        // The whole dictionary is registered under English in Jotunn's default localization.
        Jotunn.Managers.LocalizationManager.Instance.GetLocalization().AddTranslation("English", translations);
    }
}
