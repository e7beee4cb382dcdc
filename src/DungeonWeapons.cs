/*
 * Rolls, stores and describes the bonus loot that a Dungeon Key's champion drops. Drop and
 * RollItem call SetTier to set the shared static scales for the key tier, which every later Roll
 * and Range call reads. Pick then chooses a prefab from the configured lists or from pools that
 * Build groups by the highest material tier in each recipe. Create clones the item and writes each
 * rolled number, plus the chosen trait, element and damage type names, into the item's
 * m_customData under the TreasureMaps_Champion keys; RollKey, written last, is what marks an item
 * as a champion. TryGet, Get, HasTrait and IsChampion read those keys back. Worn, EquippedTrait,
 * WornTrait and WornResists total the local player's equipped champion items through Refresh,
 * which rebuilds shared caches at most once per frame, and Tooltip turns the stored values into
 * localized text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    /// A Dungeon Key's champion drops a weapon, shield or armor piece made with that dungeon's
    /// biome materials, with rolled bonuses on top of its normal level 1 stats. Every bonus and
    /// trait has a percentage chance, and higher key tiers roll stronger bonuses more often.
    internal static class DungeonWeapons
    {
        /// <summary>
        /// Radius of the random sphere around the champion's center point where the item is
        /// dropped, so it does not land exactly on the body.
        /// </summary>
        private const float DropSpread = 0.5f;
        /// <summary>
        /// Key tiers are clamped to this 1..3 range; SetTier works with tier minus 1 as its step
        /// count, so tier 1 adds no bonus at all.
        /// </summary>
        private const int FirstDropTier = 1;
        private const int LastDropTier = 3;
        /// RollRarity never drops below this, however much the key tier lowers it.
        private const float LuckiestRarity = 0.5f;
        /// <summary>
        /// A RollRarity set below 1 is lifted to 1 before the tier reduction is taken off. Only
        /// that reduction can push the exponent under 1, and only as far as LuckiestRarity.
        /// </summary>
        private const float BaseRarity = 1f;
        /// <summary>
        /// Weights for the 0..1 score stored under RollKey. The score is the base roll, plus 0.15
        /// plus 0.1 times the stat's own roll for each extra stat, 0.25 for a trait, 0.2 for a
        /// doubled stat and 0.15 per gem effect. Example: base roll 0.4, one extra stat rolled at
        /// 0.5 (+0.2) and a trait (+0.25) give 0.85, which Grade shows as Masterwork.
        /// </summary>
        private const float ExtraStatScore = 0.15f;
        private const float ExtraStatRollScore = 0.1f;
        private const float TraitScore = 0.25f;
        private const float DoubledScore = 0.2f;
        private const float GemScore = 0.15f;
        /// <summary>
        /// The one stat chosen for doubling has its stored value multiplied by this.
        /// </summary>
        private const float DoubledMultiplier = 2f;
        /// Stat values are rounded up to a whole number; this keeps a value that is only a hair
        /// above a whole number from being rounded up past it.
        private const float RoundingTolerance = 0.0001f;
        /// Biome tier range used to scale gem chances from Meadows (1) to Deep North (8).
        private const float FirstBiomeTier = 1f;
        private const float LastBiomeTier = 8f;
        /// Base carry weight for the carry weight stat when no player is loaded.
        private const float FallbackCarryWeight = 300f;
        /// Fallback base value for scaled stats when no stat-specific value is available.
        private const float FallbackBaseValue = 100f;
        /// Roll thresholds that decide the displayed grade (Superior / Masterwork / Legendary, else Fine).
        private const float LegendaryRoll = 0.9f;
        private const float MasterworkRoll = 0.65f;
        private const float SuperiorRoll = 0.35f;
        /// <summary>
        /// Number prints values at or above this with no decimals and smaller values with at most
        /// one decimal.
        /// </summary>
        private const float WholeNumberThreshold = 10f;
        internal const float SmallestAnimatorSpeed = 0.01f;
        internal const float ParryWindowSeconds = 0.25f;

        /// <summary>
        /// Defaults and slider bounds for the numeric config entries; chances and percents are on a
        /// 0-100 scale.
        /// </summary>
        private const float DefaultArmorChance = 50f;
        private const float MinArmorChance = 0f;
        private const float MaxArmorChance = 100f;
        private const float DefaultRollRarity = 2f;
        private const float MinRollRarity = 1f;
        private const float MaxRollRarity = 5f;
        private const float DefaultTierRollRarityReduction = 0.5f;
        private const float MinTierRollRarityReduction = 0f;
        private const float MaxTierRollRarityReduction = 2f;
        private const float DefaultTierTopEndBonus = 50f;
        private const float MinTierTopEndBonus = 0f;
        private const float MaxTierTopEndBonus = 500f;
        private const float DefaultTierLowEndBonus = 50f;
        private const float MinTierLowEndBonus = 0f;
        private const float MaxTierLowEndBonus = 500f;
        private const float DefaultTierChanceBonus = 50f;
        private const float MinTierChanceBonus = 0f;
        private const float MaxTierChanceBonus = 300f;
        private const float DefaultExtraStatChance = 40f;
        private const float MinExtraStatChance = 0f;
        private const float MaxExtraStatChance = 100f;
        private const int DefaultMaxExtraStats = 3;
        private const int MinMaxExtraStats = 0;
        private const int MaxMaxExtraStats = 5;
        private const float DefaultTraitChance = 20f;
        private const float MinTraitChance = 0f;
        private const float MaxTraitChance = 100f;
        private const float DefaultExecutionerBonus = 10f;
        private const float MinExecutionerBonus = 0f;
        private const float MaxExecutionerBonus = 500f;
        private const float DefaultExecutionerHealth = 30f;
        private const float MinExecutionerHealth = 1f;
        private const float MaxExecutionerHealth = 100f;
        private const float DefaultFeatherweightWeight = 10f;
        private const float MinFeatherweightWeight = 0f;
        private const float MaxFeatherweightWeight = 100f;
        private const float DefaultThornsReflect = 10f;
        private const float MinThornsReflect = 0f;
        private const float MaxThornsReflect = 200f;
        private const int DefaultMaxGemEffects = 2;
        private const int MinMaxGemEffects = 0;
        private const int MaxMaxGemEffects = 5;
        private const float DefaultStalwartReduction = 10f;
        private const float MinStalwartReduction = 0f;
        private const float MaxStalwartReduction = 100f;

        /// <summary>
        /// Config section that holds every entry Bind creates.
        /// </summary>
        private const string Section = "3f - Dungeon Champion Loot";

        /// <summary>
        /// Every custom data key starts with this prefix; the doubling step in Create uses it to
        /// find candidate stats among the item's custom data.
        /// </summary>
        internal const string Prefix = "TreasureMaps_Champion";
        /// <summary>
        /// Keys under which Create stores each rolled value as an invariant-culture string. Other
        /// code reads them back through Get and TryGet, and Refresh sums them across worn items.
        /// </summary>
        internal const string DamageKey = "TreasureMaps_ChampionDamage";
        internal const string DurabilityKey = "TreasureMaps_ChampionDurability";
        internal const string RollKey = "TreasureMaps_ChampionRoll";
        internal const string SpeedKey = "TreasureMaps_ChampionSpeed";
        internal const string StaminaKey = "TreasureMaps_ChampionStamina";
        internal const string EitrKey = "TreasureMaps_ChampionEitr";
        internal const string LifestealKey = "TreasureMaps_ChampionLifesteal";
        internal const string StaggerKey = "TreasureMaps_ChampionStagger";
        internal const string ElementKey = "TreasureMaps_ChampionElement";
        internal const string ElementTypeKey = "TreasureMaps_ChampionElementType";
        internal const string TraitKey = "TreasureMaps_ChampionTrait";
        internal const string ArmorKey = "TreasureMaps_ChampionArmor";
        internal const string MoveKey = "TreasureMaps_ChampionMove";
        internal const string StaminaRegenKey = "TreasureMaps_ChampionStaminaRegen";
        internal const string HealthRegenKey = "TreasureMaps_ChampionHealthRegen";
        internal const string CarryKey = "TreasureMaps_ChampionCarry";
        internal const string BlockKey = "TreasureMaps_ChampionBlock";
        internal const string DoubledKey = "TreasureMaps_ChampionDoubled";
        internal const string ResistKey = "TreasureMaps_ChampionResist";
        internal const string TraitValueKey = "TreasureMaps_ChampionTraitValue";
        internal const string KnockbackKey = "TreasureMaps_ChampionKnockback";
        internal const string FlatArmorKey = "TreasureMaps_ChampionFlatArmor";
        internal const string ExtraTypeKey = "TreasureMaps_ChampionExtraType";
        internal const string ExtraTypeNameKey = "TreasureMaps_ChampionExtraTypeName";

        /// <summary>
        /// Trait names stored under TraitKey. Tooltip lowercases them to build localization tokens,
        /// e.g. "$tm_weapon_trait_executioner" and "$tm_weapon_trait_executioner_desc".
        /// </summary>
        internal const string ParryStagger = "ParryStagger";
        internal const string Executioner = "Executioner";
        internal const string Featherweight = "Featherweight";
        internal const string Thorns = "Thorns";
        internal const string Stalwart = "Stalwart";
        internal const string Hearty = "Hearty";
        internal const string Tireless = "Tireless";

        /// <summary>
        /// BepInEx plugin GUIDs that ParryHandledElsewhere looks up among the loaded plugins.
        /// </summary>
        private const string ParryReworkGuid = "com.drabevex.parryrework";
        private const string CoreOverhaulGuid = "com.drabevex.coreoverhaul";

        // config live values

        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// String entries hold either a "min-max" range, read by Range, RangeExact and Scaled, or a
        /// comma-separated prefab list, read by Listed.
        /// </summary>
        internal static ConfigEntry<string> Weapons;
        internal static ConfigEntry<string> DamageRange;
        internal static ConfigEntry<string> DurabilityRange;
        internal static ConfigEntry<float> RollRarity;
        internal static ConfigEntry<float> TierLuck;
        internal static ConfigEntry<float> TierChance;
        internal static ConfigEntry<float> TierTop;
        internal static ConfigEntry<float> TierLow;
        internal static ConfigEntry<string> DoubleChance;
        internal static ConfigEntry<float> ExtraStatChance;
        internal static ConfigEntry<int> MaxExtraStats;
        internal static ConfigEntry<string> SpeedRange;
        internal static ConfigEntry<string> StaminaRange;
        internal static ConfigEntry<string> EitrRange;
        internal static ConfigEntry<string> LifestealRange;
        internal static ConfigEntry<string> StaggerRange;
        internal static ConfigEntry<string> ElementRange;
        internal static ConfigEntry<float> TraitChance;
        internal static ConfigEntry<float> ExecutionerBonus;
        internal static ConfigEntry<float> ExecutionerHealth;
        internal static ConfigEntry<float> FeatherweightWeight;
        internal static ConfigEntry<float> ArmorChance;
        internal static ConfigEntry<string> ArmorPieces;
        internal static ConfigEntry<string> ArmorRange;
        internal static ConfigEntry<string> MoveRange;
        internal static ConfigEntry<string> StaminaRegenRange;
        internal static ConfigEntry<string> HealthRegenRange;
        internal static ConfigEntry<string> CarryRange;
        internal static ConfigEntry<string> BlockRange;
        internal static ConfigEntry<string> ShieldBlockRange;
        internal static ConfigEntry<float> ThornsPercent;
        internal static ConfigEntry<float> StalwartReduction;
        internal static ConfigEntry<string> HeartyHealth;
        internal static ConfigEntry<string> TirelessStamina;
        internal static ConfigEntry<string> KnockbackRange;
        internal static ConfigEntry<string> FlatArmorRange;
        internal static ConfigEntry<string> ExtraTypeRange;
        internal static ConfigEntry<string> GemChance;
        internal static ConfigEntry<int> MaxGems;

        /// <summary>
        /// Trait pools for weapons and for armor or shields. Featherweight, Hearty and Tireless
        /// appear in both, so either kind of item can roll them.
        /// </summary>
        private static readonly string[] weaponTraits = [ParryStagger, Executioner, Featherweight, Hearty, Tireless];
        private static readonly string[] armorTraits = [Thorns, Stalwart, Featherweight, Hearty, Tireless];
        private static readonly string[] physicalTypes = ["Blunt", "Slash", "Pierce"];

        // Set for each drop from its key tier: how rare strong rolls are, how much the chances
        // grow and how far both ends of every range are raised.
        private static float rarity = DefaultRollRarity;
        private static float chanceScale = 1f;
        private static float topScale = 1f;
        private static float lowScale = 1f;
        /// <summary>
        /// Clamped key tier, 1 to 3. Create turns it into the position inside the DoubleStatChance
        /// range.
        /// </summary>
        private static int dropTier = FirstDropTier;

        /// <summary>
        /// One of these is picked when an item gets ElementKey or ResistKey. The name is lowercased
        /// for the "$tm_weapon_element_" tokens.
        /// </summary>
        private static readonly string[] elements = ["Fire", "Frost", "Lightning", "Poison", "Spirit"];

        // Craftable weapons, shields and armor, grouped by the biome tier of their materials.
        private static Dictionary<int, List<GameObject>> weaponsByTier;
        /// <summary>
        /// Both pools are built together by Build and stay cached until Clear sets them back to
        /// null.
        /// </summary>
        private static Dictionary<int, List<GameObject>> armorByTier;
        /// <summary>
        /// Item whose tooltip is being built. Tooltip sets it before TraitNumber reads its Hearty
        /// or Tireless value.
        /// </summary>
        private static ItemDrop.ItemData current;

        // Totals of the champion bonuses worn by the local player, rebuilt once per frame.
        private static int sumFrame = -1;
        /// <summary>
        /// Summed value of each numeric custom data key across worn champion armor and shields.
        /// </summary>
        private static readonly Dictionary<string, float> sums = new Dictionary<string, float>();
        /// <summary>
        /// Trait names found on worn champion armor and shields.
        /// </summary>
        private static readonly HashSet<string> wornTraits = new HashSet<string>();
        /// <summary>
        /// Per trait, the summed TraitValueKey of every equipped champion item with that trait,
        /// weapons included.
        /// </summary>
        private static readonly Dictionary<string, float> equippedTraits = new Dictionary<string, float>();
        /// <summary>
        /// Element names of worn champion armor and shields that carry ResistKey.
        /// </summary>
        private static readonly List<string> wornResists = new List<string>();

        /// <summary>
        /// Creates every config entry of the champion loot section through the plugin's Admin
        /// helper and keeps the entries in the static fields above. It must run before Drop,
        /// RollItem, Create or Tooltip read them.
        /// </summary>
        internal static void Bind(TreasureMapsPlugin plugin)
        {
            Enabled = plugin.Admin(Section, "Enabled", true, "The champion of a Dungeon Key's dungeon drops a weapon or armor piece from that dungeon's biome, with better stats than a normal level 1 one. Every bonus is rolled, so a stronger one is always possible.", null);
            ArmorChance = plugin.Admin(Section, "ArmorChance", DefaultArmorChance, "Percent chance the champion drops an armor piece instead of a weapon.", new AcceptableValueRange<float>(MinArmorChance, MaxArmorChance));
            ArmorPieces = plugin.Admin(Section, "Armor", "", "Comma-separated armor prefabs the champion can drop, used for every biome. Empty = pick from the craftable helmets, chests, legs and capes made with that biome's materials.", null);
            // A change to either prefab list drops the cached pools, so the next Build reads
            // ObjectDB's recipes again.
            ArmorPieces.SettingChanged += (s, e) => Clear();
            Weapons = plugin.Admin(Section, "Weapons", "", "Comma-separated weapon and shield prefabs the champion can drop, used for every biome. Empty = pick from the craftable weapons and shields made with that biome's materials.", null);
            Weapons.SettingChanged += (s, e) => Clear();
            // Used as the exponent in Roll. At 1 a roll is uniform; at 2 a uniform 0.5 becomes
            // 0.25, so the top of a range needs a uniform value near 1.
            RollRarity = plugin.Admin(Section, "RollRarity", DefaultRollRarity, "How rare the high rolls are. 1 = every value in a range is equally likely. Higher = strong rolls get rarer, but are always possible.", new AcceptableValueRange<float>(MinRollRarity, MaxRollRarity));
            TierLuck = plugin.Admin(Section, "TierRollRarityReduction", DefaultTierRollRarityReduction, "Each Dungeon Key tier above 1 lowers RollRarity by this much for its champion's loot, so higher tiers roll strong bonuses more often (never below 0.5).", new AcceptableValueRange<float>(MinTierRollRarityReduction, MaxTierRollRarityReduction));
            TierTop = plugin.Admin(Section, "TierTopEndBonus", DefaultTierTopEndBonus, "Each Dungeon Key tier above 1 raises the top end of every stat range on its champion's loot by this percent. At 50, a 3-10 range becomes 3-15 at tier 2 and 3-20 at tier 3.", new AcceptableValueRange<float>(MinTierTopEndBonus, MaxTierTopEndBonus));
            TierLow = plugin.Admin(Section, "TierLowEndBonus", DefaultTierLowEndBonus, "Each Dungeon Key tier above 1 raises the bottom end of every stat range on its champion's loot by this percent. With TierTopEndBonus also at 50, a 3-10 range becomes 4.5-15 at tier 2 and 6-20 at tier 3.", new AcceptableValueRange<float>(MinTierLowEndBonus, MaxTierLowEndBonus));
            // Read with RangeExact at the key tier's position rather than rolled, and not
            // multiplied by the tier chance scale.
            DoubleChance = plugin.Admin(Section, "DoubleStatChance", "1-3", "Percent chance that, after its stats are rolled, one of a champion item's stats is doubled (min-max). Tier 1 keys use the min, tier 3 the max. Use one number for the same chance at every tier.", null);
            TierChance = plugin.Admin(Section, "TierChanceBonus", DefaultTierChanceBonus, "Each Dungeon Key tier above 1 raises the extra stat, trait and gem effect chances of its champion's loot by this percent of their value.", new AcceptableValueRange<float>(MinTierChanceBonus, MaxTierChanceBonus));
            DamageRange = plugin.Admin(Section, "DamagePercent", "3-10", "Every champion weapon adds damage equal to this percent of its normal level 1 damage (min-max), split across the damage types it already deals. Like every stat range here, the rolled amount is worked out from the item's own stats when it drops and then stays fixed.", null);
            DurabilityRange = plugin.Admin(Section, "DurabilityPercent", "3-10", "Every champion item adds durability equal to this percent of its normal level 1 durability (min-max).", null);
            ArmorRange = plugin.Admin(Section, "ArmorPercent", "3-10", "Every champion armor piece adds armor equal to this percent of its normal level 1 armor (min-max).", null);
            ExtraStatChance = plugin.Admin(Section, "ExtraStatChance", DefaultExtraStatChance, "Percent chance a champion weapon or armor piece gets an extra stat. Each extra stat it gets rolls this chance again for one more, up to MaxExtraStats.", new AcceptableValueRange<float>(MinExtraStatChance, MaxExtraStatChance));
            MaxExtraStats = plugin.Admin(Section, "MaxExtraStats", DefaultMaxExtraStats, "Most extra stats a champion weapon or armor piece can have.", new AcceptableValueRange<int>(MinMaxExtraStats, MaxMaxExtraStats));
            SpeedRange = plugin.Admin(Section, "AttackSpeedPercent", "3-10", "Weapon stat: faster attacks, in percent (min-max).", null);
            StaminaRange = plugin.Admin(Section, "StaminaCostPercent", "3-10", "Weapon stat: takes this percent of the weapon's normal stamina cost off each attack (min-max). Only rolled on weapons that use stamina.", null);
            EitrRange = plugin.Admin(Section, "EitrCostPercent", "3-10", "Weapon stat: takes this percent of the weapon's normal eitr cost off each attack (min-max). Only rolled on weapons that use eitr.", null);
            LifestealRange = plugin.Admin(Section, "LifestealPercent", "3-10", "Weapon stat: each hit heals you for this percent of the weapon's normal damage (min-max).", null);
            StaggerRange = plugin.Admin(Section, "StaggerPercent", "3-10", "Weapon stat: more stagger on hit, in percent (min-max).", null);
            ElementRange = plugin.Admin(Section, "ElementalDamagePercent", "3-10", "Weapon stat: adds fire, frost, lightning, poison or spirit damage equal to this percent of the weapon's normal damage (min-max).", null);
            TraitChance = plugin.Admin(Section, "TraitChance", DefaultTraitChance, "Percent chance a champion item gets a special trait. Weapons: Staggering Parry (parries always stagger), Executioner (more damage to badly hurt enemies) or Featherweight (weighs almost nothing). Armor: Thorns (melee attackers take damage back), Stalwart (you take less stagger), Featherweight. Armor can also roll a resistance to fire, frost, lightning, poison or spirit as an extra stat.", new AcceptableValueRange<float>(MinTraitChance, MaxTraitChance));
            ExecutionerBonus = plugin.Admin(Section, "ExecutionerBonus", DefaultExecutionerBonus, "Executioner trait: extra damage in percent against enemies below ExecutionerHealth.", new AcceptableValueRange<float>(MinExecutionerBonus, MaxExecutionerBonus));
            ExecutionerHealth = plugin.Admin(Section, "ExecutionerHealth", DefaultExecutionerHealth, "Executioner trait: enemies below this percent of their health take the extra damage.", new AcceptableValueRange<float>(MinExecutionerHealth, MaxExecutionerHealth));
            FeatherweightWeight = plugin.Admin(Section, "FeatherweightWeight", DefaultFeatherweightWeight, "Featherweight trait: the item weighs this percent of its normal weight.", new AcceptableValueRange<float>(MinFeatherweightWeight, MaxFeatherweightWeight));
            MoveRange = plugin.Admin(Section, "MoveSpeedPercent", "3-10", "Armor and shield stat: faster movement while worn, in percent (min-max).", null);
            StaminaRegenRange = plugin.Admin(Section, "StaminaRegenPercent", "3-10", "Armor and shield stat: faster stamina regeneration while worn, in percent (min-max).", null);
            HealthRegenRange = plugin.Admin(Section, "HealthRegenPercent", "3-10", "Armor and shield stat: faster health regeneration while worn, in percent (min-max).", null);
            BlockRange = plugin.Admin(Section, "BlockArmorPercent", "3-10", "Weapon stat: adds block armor equal to this percent of the weapon's normal level 1 block armor (min-max).", null);
            ShieldBlockRange = plugin.Admin(Section, "ShieldBlockArmorPercent", "3-10", "Every champion shield adds block armor equal to this percent of its normal level 1 block armor (min-max). Shields drop in place of a weapon; they can roll the armor stats and traits.", null);
            CarryRange = plugin.Admin(Section, "CarryWeightPercent", "3-10", "Armor and shield stat: more carry weight while worn, as this percent of your base carry weight (min-max).", null);
            ThornsPercent = plugin.Admin(Section, "ThornsReflect", DefaultThornsReflect, "Thorns trait (armor): percent of melee damage taken that is dealt back to the attacker.", new AcceptableValueRange<float>(MinThornsReflect, MaxThornsReflect));
            // Read with RangeExact at the biome's position between Meadows and Deep North, then
            // multiplied by the tier chance scale.
            GemChance = plugin.Admin(Section, "GemEffectChance", "10", "Jewelcrafting only: percent chance a champion item has a gem effect built in, without using a socket. Use one number for every biome, or min-max (e.g. 2-8) to scale from Meadows up to Deep North. Each one it gets rolls this chance again for one more, up to MaxGemEffects. The gem's tier follows the biome (simple, advanced, perfect).", null);
            MaxGems = plugin.Admin(Section, "MaxGemEffects", DefaultMaxGemEffects, "Jewelcrafting only: most built-in gem effects a champion item can have.", new AcceptableValueRange<int>(MinMaxGemEffects, MaxMaxGemEffects));
            HeartyHealth = plugin.Admin(Section, "HeartyHealthRange", "5-15", "Hearty trait (any item): extra max health while equipped, rolled when the item drops (min-max).", null);
            TirelessStamina = plugin.Admin(Section, "TirelessStaminaRange", "5-15", "Tireless trait (any item): extra max stamina while equipped, rolled when the item drops (min-max).", null);
            FlatArmorRange = plugin.Admin(Section, "BonusArmorPercent", "3-10", "Armor and shield stat: adds armor to you while worn, equal to this percent of the item's normal level 1 armor (shields use their block armor) (min-max).", null);
            KnockbackRange = plugin.Admin(Section, "KnockbackPercent", "3-10", "Weapon stat: more knockback on hit, in percent (min-max).", null);
            ExtraTypeRange = plugin.Admin(Section, "ExtraDamageTypePercent", "3-10", "Weapon stat: adds a physical damage type the weapon doesn't already deal (blunt, slash or pierce), equal to this percent of its normal damage (min-max).", null);
            StalwartReduction = plugin.Admin(Section, "StalwartReduction", DefaultStalwartReduction, "Stalwart trait (armor): percent less stagger you take while wearing it.", new AcceptableValueRange<float>(MinStalwartReduction, MaxStalwartReduction));
        }

        /// <summary>
        /// Forces Build to regroup the craftable items on its next call.
        /// </summary>
        internal static void Clear()
        {
            weaponsByTier = null;
            armorByTier = null;
        }

        /// 1 is flat (every value in a range is equally likely); higher concentrates rolls on
        /// the low end, so a strong bonus is always possible but rarely reached.
        private static float Roll() => Mathf.Pow(UnityEngine.Random.value, rarity);

        /// Reads a "min-max" range straight through at a fixed position, for settings where
        /// either end is a legal value rather than just one picked inside the range.
        private static float RangeExact(ConfigEntry<string> entry, float t)
        {
            // A missing or unparsable number reads as 0, because TryParse writes 0 on failure, and
            // a single number with no dash becomes both ends. So "10" gives 10 at every position,
            // and an empty value gives 0.
            string[] parts = (entry.Value ?? "").Split('-');
            float min = 0f, max = 0f;
            if (parts.Length > 0) float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out min);
            if (parts.Length > 1) float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out max);
            else max = min;
            // t runs from 0 to 1, so the result is the min at 0 and the max at 1, e.g. "1-3" at
            // 0.5 gives 2. Unlike Range, no tier scaling is applied.
            return Mathf.Lerp(min, max, t);
        }

        /// Picks a number inside a "min-max" range, with both ends raised by the key tier;
        /// a roll closer to 1 is a stronger roll.
        private static float Range(ConfigEntry<string> entry, float roll)
        {
            // With no config entry to read, a neutral 1 is returned.
            if (entry == null) return 1f;
            string[] parts = (entry.Value ?? "").Split('-');
            float min = 0f, max = 0f;
            // The ends may be given either way round: Min and Max below make "10-3" read the same
            // as "3-10".
            if (parts.Length > 0) float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out min);
            if (parts.Length > 1) float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out max);
            else max = min;

            // A higher tier raises both ends, so the floor of the range climbs as well as the ceiling.
            float low = Mathf.Min(min, max) * lowScale;
            // At tier 3 with both tier bonuses at 50, "3-10" becomes 6-20. Max keeps the top from
            // falling under the floor: with TierLowEndBonus 500 and TierTopEndBonus 0 at tier 3,
            // the floor is 33 and the top 10, so every roll gives 33.
            float high = Mathf.Max(min, max) * topScale;
            return Mathf.Lerp(low, Mathf.Max(low, high), roll);
        }

        /// <summary>
        /// Writes with the invariant culture so TryGet, which parses the same way, reads the value
        /// back whatever the game's locale.
        /// </summary>
        private static void Set(ItemDrop.ItemData item, string key, float value)
        {
            item.m_customData[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        internal static void Drop(Character character, Heightmap.Biome biome, int tier)
        {
            // Does nothing while the feature is off, before Bind has run, without a champion or
            // before the item database exists.
            if (Enabled == null || !Enabled.Value || character == null || ObjectDB.instance == null) return;
            ItemDrop.ItemData item = RollItem(biome, tier);
            if (item == null) return;
            // Random point within DropSpread of the champion's center, with a random rotation
            // about the vertical axis.
            Vector3 position = character.GetCenterPoint() + UnityEngine.Random.insideUnitSphere * DropSpread;
            ItemDrop.DropItem(item, 0, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        /// <summary>
        /// Sets the tier scales, decides armor or weapon, picks a prefab and builds a level 1
        /// champion item. It returns null when no prefab could be found.
        /// </summary>
        internal static ItemDrop.ItemData RollItem(Heightmap.Biome biome, int tier)
        {
            SetTier(tier);
            // ArmorChance is a percent, so 50 means a uniform value times 100 under 50, an even
            // split.
            bool armor = UnityEngine.Random.value * 100f < ArmorChance.Value;
            GameObject prefab = Pick(biome, armor);
            // If no armor piece fits the biome, a weapon or shield is tried instead before giving
            // up.
            if (prefab == null && armor) prefab = Pick(biome, false);
            return Create(prefab, biome, tier, 1);
        }

        /// <summary>
        /// True only for prefabs with an ItemDrop whose shared data passes IsWeapon, IsArmor or
        /// IsShield, which is the same split Build uses for its pools.
        /// </summary>
        internal static bool CanBeChampion(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            return IsWeapon(shared) || IsArmor(shared) || IsShield(shared);
        }

        /// <summary>
        /// Maps a prefab to the first non-ocean biome whose tier matches the material tier under
        /// which Build grouped it. Prefabs found in no pool count as tier 1, and Meadows is
        /// returned when no biome has that tier.
        /// </summary>
        internal static Heightmap.Biome HomeBiome(GameObject prefab)
        {
            // The pools must exist before they are searched, so this may trigger the one-time
            // recipe scan.
            Build();
            int tier = 1;
            foreach (Dictionary<int, List<GameObject>> pool in new[] { weaponsByTier, armorByTier })
            {
                foreach (KeyValuePair<int, List<GameObject>> pair in pool)
                {
                    // Every pool entry is checked, so if the prefab sits under several tiers, the
                    // last one visited is kept.
                    if (pair.Value.Contains(prefab)) tier = pair.Key;
                }
            }
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                if (!def.IsOcean && def.Tier == tier) return def.Biome;
            }
            return Heightmap.Biome.Meadows;
        }

        /// <summary>
        /// Turns the key tier into the shared scales that Roll and Range read, so it must run
        /// before any roll for a drop.
        /// </summary>
        private static void SetTier(int tier)
        {
            // Steps is 0, 1 or 2. Tiers below 1 count as 1 and tiers above 3 count as 3.
            int steps = Mathf.Clamp(tier, FirstDropTier, LastDropTier) - 1;
            dropTier = steps + 1;
            // Example with RollRarity 2 and a reduction of 0.5: tier 1 keeps 2, tier 2 gives 1.5
            // and tier 3 gives 1. With a reduction of 2, tier 3 would reach -2, but it is held at
            // 0.5.
            rarity = Mathf.Max(LuckiestRarity, Mathf.Max(BaseRarity, RollRarity.Value) - TierLuck.Value * steps);
            // Each scale grows linearly with the step count: a bonus of 50 gives 1, 1.5 and 2 for
            // tiers 1 to 3. Chance scaling multiplies the extra stat, trait and gem chances; the
            // other two raise the ends of each range in Range.
            chanceScale = 1f + TierChance.Value / 100f * steps;
            topScale = 1f + TierTop.Value / 100f * steps;
            lowScale = 1f + TierLow.Value / 100f * steps;
        }

        /// <summary>
        /// Clones the prefab's item data and writes every rolled bonus into its custom data in a
        /// fixed order: main stat and durability, extra stats, trait, a possible doubled stat, gem
        /// effects, and finally the score under RollKey. It returns null for a missing prefab or
        /// one without an ItemDrop.
        /// </summary>
        internal static ItemDrop.ItemData Create(GameObject prefab, Heightmap.Biome biome, int tier, int quality)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            // Set again here because Create may also be called directly, without RollItem.
            SetTier(tier);

            // The clone gets its own custom data, so the values written below belong to this item
            // only.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            // Quality is kept between 1 and the item's max quality, treating a max below 1 as 1.
            // Asking for 5 on an item whose max is 4 gives 4.
            item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
            // Stamps the current world level on the new item.
            item.m_worldLevel = (byte)Game.m_worldLevel;

            bool isArmor = IsArmor(item.m_shared);
            // Roll raises a uniform value to the power of the tier's rarity, e.g. 0.5 squared is
            // 0.25, so high rolls are rarer. This one roll drives both the main stat and
            // durability, so a strong main stat comes with strong durability.
            float roll = Roll();
            bool isShield = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            // Armor scales its armor value, a shield its block power and a weapon its summed base
            // damage. Only armor gets ArmorKey, which Tooltip later uses to recognise armor.
            if (isArmor) Set(item, ArmorKey, Scaled(ArmorRange, roll, item.m_shared.m_armor));
            else if (isShield) Set(item, BlockKey, Scaled(ShieldBlockRange, roll, item.m_shared.m_blockPower));
            else Set(item, DamageKey, Scaled(DamageRange, roll, BaseDamage(item.m_shared)));
            // Items that do not use durability pass a base of 0, and Scaled stores 0 for them.
            Set(item, DurabilityKey, Scaled(DurabilityRange, roll, item.m_shared.m_useDurability ? item.m_shared.m_maxDurability : 0f));

            // The score starts at the main roll and gains a fixed weight for each extra that is
            // added below.
            float score = roll;
            // Weapons draw extra stats from the first list; armor and shields draw from the
            // second.
            List<string> stats = !(isArmor || isShield)
                ? new List<string> { SpeedKey, StaminaKey, LifestealKey, StaggerKey, ElementKey, BlockKey, KnockbackKey, ExtraTypeKey }
                : new List<string> { MoveKey, StaminaRegenKey, HealthRegenKey, CarryKey, ResistKey, FlatArmorKey };
            // A weapon that already deals blunt, slash and pierce cannot gain a new physical type.
            // This guarantees MissingTypes is non-empty whenever ExtraTypeKey is picked later.
            if (!isArmor && !isShield && MissingTypes(item.m_shared).Count == 0) stats.Remove(ExtraTypeKey);
            if (!isArmor && !isShield && UsesEitr(item.m_shared)) stats.Add(EitrKey);
            // Drops any stat whose base is zero, e.g. the stamina stat on a weapon with no stamina
            // cost, or block on a weapon with no block power, since it would scale to nothing.
            stats.RemoveAll(key => BaseFor(item.m_shared, key) <= 0f);

            // Each extra stat needs a fresh chance roll and the first failure ends the loop. With
            // ExtraStatChance 40 at tier 3 and a chance bonus of 50, each step passes 80% of the
            // time, up to MaxExtraStats. A scaled chance of 100 or more always passes.
            for (int count = 0; count < MaxExtraStats.Value && stats.Count > 0 && UnityEngine.Random.value * 100f < ExtraStatChance.Value * chanceScale; count++)
            {
                string stat = stats[UnityEngine.Random.Range(0, stats.Count)];
                // The chosen stat is removed so the same stat cannot be rolled twice.
                stats.Remove(stat);
                float statRoll = Roll();
                // Each extra stat gets its own roll, scaled by its own base. Most stats use the
                // fallback base of 100, so a 3-10 range stores whole percent points, e.g. 6.5
                // rounds up to 7. ResistKey has no range entry, so Scaled stores 1 for it.
                Set(item, stat, Scaled(RangeFor(stat), statRoll, BaseFor(item.m_shared, stat)));
                if (stat == ExtraTypeKey)
                {
                    List<string> missing = MissingTypes(item.m_shared);
                    // Records which physical type the extra damage is, chosen among the types the
                    // weapon does not deal.
                    item.m_customData[ExtraTypeNameKey] = missing[UnityEngine.Random.Range(0, missing.Count)];
                }
                if (stat == ElementKey || stat == ResistKey)
                {
                    // Element damage and resistance share ElementTypeKey. Element is only in the
                    // weapon list and resistance only in the armor list, so an item never carries
                    // both.
                    item.m_customData[ElementTypeKey] = elements[UnityEngine.Random.Range(0, elements.Length)];
                }
                // Example: a stat rolled at 0.5 adds 0.15 + 0.05 = 0.2 to the score.
                score += ExtraStatScore + statRoll * ExtraStatRollScore;
            }

            // A single chance at one trait, scaled by the key tier like the extra stats.
            if (UnityEngine.Random.value * 100f < TraitChance.Value * chanceScale)
            {
                string[] traits = isArmor || isShield ? armorTraits : weaponTraits;
                string trait = traits[UnityEngine.Random.Range(0, traits.Length)];
                item.m_customData[TraitKey] = trait;
                if (trait == Hearty || trait == Tireless)
                {
                    // Hearty and Tireless store a whole-number amount rolled from their own
                    // tier-scaled range, at least 1. At tier 1, "5-15" with a roll of 0.3 gives 8.
                    Set(item, TraitValueKey, Mathf.Max(1f, Mathf.Ceil(Range(trait == Hearty ? HeartyHealth : TirelessStamina, Roll()) - RoundingTolerance)));
                }
                score += TraitScore;
            }

            // Position 0, 0.5 or 1 for key tiers 1, 2 and 3, so "1-3" gives a 1%, 2% or 3% chance.
            if (UnityEngine.Random.value * 100f < RangeExact(DoubleChance, (dropTier - 1) / 2f))
            {
                List<string> doublable = new List<string>();
                foreach (KeyValuePair<string, string> pair in item.m_customData)
                {
                    // Candidates are champion keys whose value parses as a positive number, except
                    // RollKey and ResistKey. Text values such as the trait, element or damage type
                    // names are left out because they fail to parse, and stats stored as 0 are
                    // skipped.
                    if (pair.Key.StartsWith(Prefix, StringComparison.Ordinal) && pair.Key != RollKey && pair.Key != ResistKey
                        && float.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && value > 0f)
                    {
                        doublable.Add(pair.Key);
                    }
                }
                if (doublable.Count > 0)
                {
                    string doubled = doublable[UnityEngine.Random.Range(0, doublable.Count)];
                    // The chosen stat's value is multiplied by 2, e.g. a damage bonus of 3 becomes
                    // 6. The key is recorded so the doubled stat can be identified later.
                    Set(item, doubled, Get(item, doubled) * DoubledMultiplier);
                    item.m_customData[DoubledKey] = doubled;
                    score += DoubledScore;
                }
            }

            BiomeDef def = BiomeCatalog.Get(biome);
            // Biome tiers 1 to 8 map onto 0..1, and an unknown biome counts as Meadows. Example
            // with "2-8" and biome tier 4: 3/7 of the way gives about 4.57%, doubled to about 9.1%
            // at a tier 3 key with a chance bonus of 50.
            float gemChance = RangeExact(GemChance, Mathf.InverseLerp(FirstBiomeTier, LastBiomeTier, def != null ? def.Tier : FirstBiomeTier)) * chanceScale;
            // The chance check is passed as a delegate together with MaxGemEffects, and GemScore
            // is multiplied by the number JewelcraftingCompat.Roll returns.
            score += GemScore * JewelcraftingCompat.Roll(item, biome, () => UnityEngine.Random.value * 100f < gemChance, MaxGems.Value);

            // Written last; IsChampion recognises a champion item by this key. The total is
            // clamped to 0..1 and kept to three decimals, so 1.3 is stored as "1" and 0.61234 as
            // "0.612".
            item.m_customData[RollKey] = Mathf.Clamp01(score).ToString("0.###", CultureInfo.InvariantCulture);
            // Sets current durability to the full maximum, so the new item starts undamaged.
            item.m_durability = item.GetMaxDurability();
            return item;
        }

        /// <summary>
        /// Turns a percent range into an absolute bonus on baseValue, rounded up to a whole number
        /// and at least 1. Example: "3-10" at roll 0.25 is 4.75%, and 4.75% of 60 damage is 2.85,
        /// which rounds up to 3. A zero base yields 0, and a null entry yields 1.
        /// </summary>
        private static float Scaled(ConfigEntry<string> entry, float roll, float baseValue)
        {
            if (entry == null) return 1f;
            if (baseValue <= 0f) return 0f;
            float value = Range(entry, roll) / 100f * baseValue;
            return Mathf.Max(1f, Mathf.Ceil(value - RoundingTolerance));
        }

        /// <summary>
        /// Sums all eight damage types, physical and elemental, so split damage counts in full.
        /// </summary>
        private static float BaseDamage(ItemDrop.ItemData.SharedData shared)
        {
            HitData.DamageTypes damages = shared.m_damages;
            return damages.m_blunt + damages.m_slash + damages.m_pierce + damages.m_fire + damages.m_frost + damages.m_lightning + damages.m_poison + damages.m_spirit;
        }

        /// <summary>
        /// The largest of the attack's flat cost and its draw and reload drains, for either stamina
        /// or eitr. A missing attack counts as 0.
        /// </summary>
        private static float Cost(Attack attack, bool eitr)
        {
            if (attack == null) return 0f;
            if (!eitr) return Mathf.Max(attack.m_attackStamina, attack.m_drawStaminaDrain, attack.m_reloadStaminaDrain);
            return Mathf.Max(attack.m_attackEitr, attack.m_drawEitrDrain, attack.m_reloadEitrDrain);
        }

        /// <summary>
        /// Gives the amount that a stat's percent range is a percent of. Stamina and eitr use the
        /// highest cost across the primary and secondary attacks, damage-based stats use
        /// BaseDamage, carry weight uses the local player's max carry weight or 300 when no player
        /// exists, and every other stat uses 100.
        /// </summary>
        private static float BaseFor(ItemDrop.ItemData.SharedData shared, string key)
        {
            switch (key)
            {
                case StaminaKey:
                    return Mathf.Max(Cost(shared.m_attack, false), Cost(shared.m_secondaryAttack, false));
                case EitrKey:
                    return Mathf.Max(Cost(shared.m_attack, true), Cost(shared.m_secondaryAttack, true));
                case ElementKey:
                case LifestealKey:
                case ExtraTypeKey:
                    return BaseDamage(shared);
                case BlockKey:
                    return shared.m_blockPower;
                case FlatArmorKey:
                    // Shields have no armor value here, so their block power is used instead.
                    return shared.m_armor > 0f ? shared.m_armor : shared.m_blockPower;
                case CarryKey:
                    return Player.m_localPlayer != null ? Player.m_localPlayer.m_maxCarryWeight : FallbackCarryWeight;
                default:
                    return FallbackBaseValue;
            }
        }

        /// <summary>
        /// Maps a stat key to its range setting. ResistKey maps to null, so Scaled returns 1 for
        /// it, and any key not listed falls to the elemental damage range.
        /// </summary>
        private static ConfigEntry<string> RangeFor(string key)
        {
            switch (key)
            {
                case SpeedKey: return SpeedRange;
                case StaminaKey: return StaminaRange;
                case EitrKey: return EitrRange;
                case LifestealKey: return LifestealRange;
                case StaggerKey: return StaggerRange;
                case MoveKey: return MoveRange;
                case StaminaRegenKey: return StaminaRegenRange;
                case HealthRegenKey: return HealthRegenRange;
                case CarryKey: return CarryRange;
                case BlockKey: return BlockRange;
                case KnockbackKey: return KnockbackRange;
                case FlatArmorKey: return FlatArmorRange;
                case ExtraTypeKey: return ExtraTypeRange;
                case ResistKey: return null;
                default: return ElementRange;
            }
        }

        /// <summary>
        /// A non-empty configured list wins for every biome. Otherwise this walks down from the
        /// biome's tier to the nearest tier that has prefabs, e.g. a tier 5 biome with no tier 5
        /// armor draws from tier 4. Returns null when nothing is found down to tier 1.
        /// </summary>
        private static GameObject Pick(Heightmap.Biome biome, bool armor)
        {
            List<GameObject> listed = Listed(armor ? ArmorPieces : Weapons);
            if (listed.Count > 0) return listed[UnityEngine.Random.Range(0, listed.Count)];

            BiomeDef def = BiomeCatalog.Get(biome);
            int tier = def != null ? def.Tier : 1;
            Build();
            Dictionary<int, List<GameObject>> pool = armor ? armorByTier : weaponsByTier;
            for (int t = tier; t >= 1; t--)
            {
                if (pool.TryGetValue(t, out List<GameObject> prefabs) && prefabs.Count > 0)
                {
                    return prefabs[UnityEngine.Random.Range(0, prefabs.Count)];
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves each comma-separated name through ObjectDB and keeps only names that exist and
        /// carry an ItemDrop, so "A, ,B" with B unknown yields A alone. ObjectDB.instance must
        /// exist.
        /// </summary>
        private static List<GameObject> Listed(ConfigEntry<string> entry)
        {
            List<GameObject> result = new List<GameObject>();
            foreach (string part in (entry.Value ?? "").Split(','))
            {
                string name = part.Trim();
                if (name.Length == 0) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null) result.Add(prefab);
            }
            return result;
        }

        /// <summary>
        /// Groups the items made by enabled recipes into weapon-and-shield and armor pools, keyed
        /// by recipe tier. The result is cached until Clear.
        /// </summary>
        private static void Build()
        {
            if (weaponsByTier != null && armorByTier != null) return;
            weaponsByTier = new Dictionary<int, List<GameObject>>();
            armorByTier = new Dictionary<int, List<GameObject>>();
            HashSet<GameObject> seen = new HashSet<GameObject>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
                GameObject prefab = recipe.m_item.gameObject;
                // Several recipes can make the same item; only the first one seen decides its
                // tier.
                if (!seen.Add(prefab)) continue;
                ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
                // Shields share the weapon pool, so they drop in place of a weapon; anything that
                // is neither weapon, shield nor armor is skipped.
                Dictionary<int, List<GameObject>> pool = IsWeapon(shared) || IsShield(shared) ? weaponsByTier : IsArmor(shared) ? armorByTier : null;
                if (pool == null) continue;

                // The tier is the highest known material tier among the recipe's ingredients with
                // a positive amount; ingredients missing from IdolCatalog.MaterialTiers are
                // ignored, and a recipe with none known counts as tier 1.
                int tier = 1;
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement != null && requirement.m_resItem != null && requirement.m_amount > 0
                        && IdolCatalog.MaterialTiers.TryGetValue(requirement.m_resItem.gameObject.name, out int materialTier))
                    {
                        tier = Mathf.Max(tier, materialTier);
                    }
                }
                if (!pool.TryGetValue(tier, out List<GameObject> list))
                {
                    pool[tier] = list = new List<GameObject>();
                }
                list.Add(prefab);
            }
        }

        /// <summary>
        /// True when either attack has any eitr cost, draw drain or reload drain. Only such weapons
        /// are offered the eitr cost stat.
        /// </summary>
        private static bool UsesEitr(ItemDrop.ItemData.SharedData shared)
        {
            return (shared.m_attack != null && (shared.m_attack.m_attackEitr > 0f || shared.m_attack.m_drawEitrDrain > 0f || shared.m_attack.m_reloadEitrDrain > 0f))
                || (shared.m_secondaryAttack != null && (shared.m_secondaryAttack.m_attackEitr > 0f || shared.m_secondaryAttack.m_drawEitrDrain > 0f || shared.m_secondaryAttack.m_reloadEitrDrain > 0f));
        }

        /// <summary>
        /// Needs positive block power as well as the Shield type, so a shield with no block power
        /// is neither shield, weapon nor armor here.
        /// </summary>
        internal static bool IsShield(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && shared.m_blockPower > 0f;
        }

        /// <summary>
        /// Helmet, chest, legs or shoulder pieces with positive armor; pieces without armor are
        /// excluded.
        /// </summary>
        internal static bool IsArmor(ItemDrop.ItemData.SharedData shared)
        {
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            return (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder)
                && shared.m_armor > 0f;
        }

        /// <summary>
        /// Lists the physical damage types the item deals nothing of, in the order blunt, slash,
        /// pierce.
        /// </summary>
        private static List<string> MissingTypes(ItemDrop.ItemData.SharedData shared)
        {
            List<string> missing = new List<string>();
            if (shared.m_damages.m_blunt <= 0f) missing.Add("Blunt");
            if (shared.m_damages.m_slash <= 0f) missing.Add("Slash");
            if (shared.m_damages.m_pierce <= 0f) missing.Add("Pierce");
            return missing;
        }

        /// <summary>
        /// Hand weapons and bows that deal damage. Pickaxes and fishing rods are excluded even
        /// though they use weapon item types.
        /// </summary>
        internal static bool IsWeapon(ItemDrop.ItemData.SharedData shared)
        {
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            if (type != ItemDrop.ItemData.ItemType.OneHandedWeapon && type != ItemDrop.ItemData.ItemType.Bow
                && type != ItemDrop.ItemData.ItemType.TwoHandedWeapon && type != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                return false;
            }
            if (shared.m_skillType == Skills.SkillType.Pickaxes || shared.m_skillType == Skills.SkillType.Fishing) return false;
            return shared.m_damages.GetTotalDamage() > 0f;
        }

        /// <summary>
        /// False when the item, its custom data or the key is missing, or the stored text does not
        /// parse; value is 0 in those cases.
        /// </summary>
        internal static bool TryGet(ItemDrop.ItemData item, string key, out float value)
        {
            value = 0f;
            return item != null && item.m_customData != null && item.m_customData.Count > 0
                && item.m_customData.TryGetValue(key, out string text)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Same as TryGet, but returns 0 on any miss.
        /// </summary>
        internal static float Get(ItemDrop.ItemData item, string key)
        {
            return TryGet(item, key, out float value) ? value : 0f;
        }

        /// <summary>
        /// Compares the stored trait name exactly, so case must match the trait constants.
        /// </summary>
        internal static bool HasTrait(ItemDrop.ItemData item, string trait)
        {
            return item != null && item.m_customData != null && item.m_customData.Count > 0
                && item.m_customData.TryGetValue(TraitKey, out string value) && value == trait;
        }

        /// <summary>
        /// RollKey is only written at the end of Create, so it marks an item as champion loot.
        /// </summary>
        internal static bool IsChampion(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.Count > 0 && item.m_customData.ContainsKey(RollKey);
        }

        /// <summary>
        /// Rebuilds the cached totals once per frame from the local player's equipped items; later
        /// calls in the same frame reuse them. With no player or inventory, the caches stay empty
        /// for that frame.
        /// </summary>
        private static void Refresh()
        {
            if (sumFrame == Time.frameCount) return;
            sumFrame = Time.frameCount;
            sums.Clear();
            wornTraits.Clear();
            wornResists.Clear();
            equippedTraits.Clear();

            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return;

            foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
            {
                if (IsChampion(item) && item.m_customData.TryGetValue(TraitKey, out string trait))
                {
                    // Any equipped champion item with a trait counts here, weapons included.
                    // Traits without a value add 0, so two Hearty items rolled at 8 and 12 give
                    // 20.
                    equippedTraits[trait] = (equippedTraits.TryGetValue(trait, out float total) ? total : 0f) + Get(item, TraitValueKey);
                }
                // Only armor and shields feed the stat sums, worn traits and resists below; weapon
                // bonuses are not summed here.
                if (!IsChampion(item) || !(IsArmor(item.m_shared) || IsShield(item.m_shared))) continue;

                foreach (KeyValuePair<string, string> pair in item.m_customData)
                {
                    if (pair.Key == TraitKey)
                    {
                        wornTraits.Add(pair.Value);
                    }
                    else if (pair.Key == ElementTypeKey)
                    {
                        // The element name means a resistance only when ResistKey is also present.
                        if (item.m_customData.ContainsKey(ResistKey)) wornResists.Add(pair.Value);
                    }
                    else if (float.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        // Every numeric entry is summed, durability and score included; callers
                        // ask for the keys they need through Worn.
                        sums[pair.Key] = (sums.TryGetValue(pair.Key, out float sum) ? sum : 0f) + value;
                    }
                }
            }
        }

        /// <summary>
        /// Total of one stat across worn champion armor and shields, or 0 when none carries it.
        /// </summary>
        internal static float Worn(string key)
        {
            Refresh();
            return sums.TryGetValue(key, out float value) ? value : 0f;
        }

        /// <summary>
        /// Summed Hearty or Tireless amount across all equipped champion items, 0 for traits that
        /// store no value or are not worn.
        /// </summary>
        internal static float EquippedTrait(string trait)
        {
            Refresh();
            return equippedTraits.TryGetValue(trait, out float value) ? value : 0f;
        }

        /// <summary>
        /// True when any worn champion armor or shield carries the trait.
        /// </summary>
        internal static bool WornTrait(string trait)
        {
            Refresh();
            return wornTraits.Contains(trait);
        }

        /// <summary>
        /// Returns the cached list itself, which the next frame's Refresh clears and refills.
        /// </summary>
        internal static List<string> WornResists()
        {
            Refresh();
            return wornResists;
        }

        /// <summary>
        /// Only humanoids hold weapons, so any other character gives null.
        /// </summary>
        internal static ItemDrop.ItemData Weapon(Character character)
        {
            Humanoid humanoid = character as Humanoid;
            return humanoid != null ? humanoid.GetCurrentWeapon() : null;
        }

        /// <summary>
        /// Grades by the stored score: 0.9 or more is Legendary, 0.65 Masterwork and 0.35 Superior,
        /// with anything lower, or a missing score, shown as Fine. E.g. 0.7 is Masterwork.
        /// </summary>
        internal static string Grade(ItemDrop.ItemData item)
        {
            float roll = Get(item, RollKey);
            if (roll >= LegendaryRoll) return "$tm_weapon_grade_legendary";
            if (roll >= MasterworkRoll) return "$tm_weapon_grade_masterwork";
            if (roll >= SuperiorRoll) return "$tm_weapon_grade_superior";
            return "$tm_weapon_grade_fine";
        }

        /// <summary>
        /// Builds the champion section of an item tooltip: a title with the grade, the main bonus
        /// and durability, one line per stored stat, gem effects and the trait. It sets current
        /// first because TraitNumber depends on it.
        /// </summary>
        internal static string Tooltip(ItemDrop.ItemData item)
        {
            current = item;
            Localization loc = Localization.instance;
            StringBuilder text = new StringBuilder();
            // Only armor gets ArmorKey, so its presence tells armor apart from weapons and
            // shields.
            bool isArmor = item.m_customData.ContainsKey(ArmorKey);
            bool isShield = !isArmor && IsShield(item.m_shared);
            string title = isArmor ? "$tm_armor_champion" : isShield ? "$tm_shield_champion" : "$tm_weapon_champion";
            string bonus = isArmor ? "$tm_armor_bonus" : isShield ? "$tm_shield_bonus" : "$tm_weapon_bonus";
            string mainKey = isArmor ? ArmorKey : isShield ? BlockKey : DamageKey;

            text.Append("<color=orange>").Append(loc.Localize(title, loc.Localize(Grade(item)))).Append("</color>\n");
            // The main line shows armor, block or damage, depending on the kind of item, followed
            // by durability.
            text.Append(loc.Localize(bonus, Number(Get(item, mainKey)), Number(Get(item, DurabilityKey)))).Append('\n');

            Line(text, item, MoveKey, "$tm_armor_stat_move");
            Line(text, item, StaminaRegenKey, "$tm_armor_stat_staminaregen");
            Line(text, item, HealthRegenKey, "$tm_armor_stat_healthregen");
            Line(text, item, CarryKey, "$tm_armor_stat_carry");
            Line(text, item, FlatArmorKey, "$tm_armor_stat_flatarmor");
            // A shield's block bonus is already its main line, so it is not repeated here.
            if (!isShield) Line(text, item, BlockKey, "$tm_weapon_stat_block");
            if (item.m_customData.ContainsKey(ResistKey) && item.m_customData.TryGetValue(ElementTypeKey, out string resist))
            {
                // Element names are lowercased to build the token, e.g. "Frost" gives
                // "$tm_weapon_element_frost".
                text.Append(loc.Localize("$tm_armor_stat_resist", loc.Localize("$tm_weapon_element_" + resist.ToLowerInvariant()))).Append('\n');
            }

            Line(text, item, SpeedKey, "$tm_weapon_stat_speed");
            Line(text, item, StaminaKey, "$tm_weapon_stat_stamina");
            Line(text, item, EitrKey, "$tm_weapon_stat_eitr");
            Line(text, item, LifestealKey, "$tm_weapon_stat_lifesteal");
            Line(text, item, StaggerKey, "$tm_weapon_stat_stagger");
            Line(text, item, KnockbackKey, "$tm_weapon_stat_knockback");
            if (TryGet(item, ExtraTypeKey, out float extra) && item.m_customData.TryGetValue(ExtraTypeNameKey, out string extraType))
            {
                // The stored damage type name is lowercased into a "$tm_damage_" token.
                text.Append(loc.Localize("$tm_weapon_stat_extratype", Number(extra), loc.Localize("$tm_damage_" + extraType.ToLowerInvariant()))).Append('\n');
            }
            if (TryGet(item, ElementKey, out float element) && item.m_customData.TryGetValue(ElementTypeKey, out string elementType))
            {
                text.Append(loc.Localize("$tm_weapon_stat_element", Number(element), loc.Localize("$tm_weapon_element_" + elementType.ToLowerInvariant()))).Append('\n');
            }

            JewelcraftingCompat.Tooltip(text, item);

            if (item.m_customData.TryGetValue(TraitKey, out string trait))
            {
                string token = "$tm_weapon_trait_" + trait.ToLowerInvariant();
                text.Append("<color=#c9a0ff>").Append(loc.Localize(token)).Append("</color>: ")
                    .Append(loc.Localize(token + "_desc", TraitNumber(trait, 0), TraitNumber(trait, 1))).Append('\n');
            }
            return text.Append('\n').ToString();
        }

        /// <summary>
        /// Executioner uses index 0 for its damage bonus and 1 for the health threshold. Thorns and
        /// Stalwart give their setting for both, Hearty and Tireless give the amount stored on
        /// current, and other traits give empty strings.
        /// </summary>
        private static string TraitNumber(string trait, int index)
        {
            switch (trait)
            {
                case Executioner:
                    return Number(index != 0 ? ExecutionerHealth.Value : ExecutionerBonus.Value);
                case Thorns:
                    return Number(ThornsPercent.Value);
                case Stalwart:
                    return Number(StalwartReduction.Value);
                case Hearty:
                case Tireless:
                    return Number(Get(current, TraitValueKey));
                default:
                    return "";
            }
        }

        /// <summary>
        /// Adds a line only when the item stores a parsable value for the key.
        /// </summary>
        private static void Line(StringBuilder text, ItemDrop.ItemData item, string key, string token)
        {
            if (TryGet(item, key, out float value))
            {
                text.Append(Localization.instance.Localize(token, Number(value))).Append('\n');
            }
        }

        /// <summary>
        /// Example: 12.6 prints as "13" and 4.3 as "4.3", always with a dot as the decimal sign.
        /// </summary>
        private static string Number(float value)
        {
            return value.ToString(value >= WholeNumberThreshold ? "0" : "0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when either parry plugin is loaded through the BepInEx chainloader.
        /// </summary>
        internal static bool ParryHandledElsewhere =>
            Chainloader.PluginInfos.ContainsKey(ParryReworkGuid) || Chainloader.PluginInfos.ContainsKey(CoreOverhaulGuid);
    }
}
